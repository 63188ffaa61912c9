/*
 * Appends procedural geometry for one named model part to a GearMesh. PotionPartsFix10e switches
 * on the id string, builds that part's GearMat materials, and then calls mesh primitives and
 * shared helpers such as PlateXZ, Glyphs, Twig and Bone. For each of its ten ids it returns true;
 * any other id is passed on to PotionPartsFix10f, and that method's result is returned. BeakBuild
 * is a separate builder. It samples upper and lower centerlines for a two-part beak and sweeps
 * tapering paths along them.
 */
using System.Collections.Generic;
using UnityEngine;
namespace FairyRace
{
public static partial class FefPotionModels
{
    /// <summary>
    /// All geometry is appended to m, so the order of calls inside a case sets the order in which
    /// pieces are added. The default branch is how unknown ids reach the next method in the chain.
    /// </summary>
    private static bool PotionPartsFix10e(GearMesh m, string id)
    {
        switch(id)
        {
        case "AnimatingSigil":
        {
            var c = new ccr();
            var parch=new GearMat(Cc(0.42f,0.45f,0.50f),0.8f,0.5f,0,null); var trim=new GearMat(Cc(0.1f,0.11f,0.13f),0,0.3f,0,null);
            var rune=new GearMat(Cc(0.4f,0.8f,1.0f),0,0.4f,1.1f,null); var boss=new GearMat(Cc(0.5f,0.28f,0.12f),0,0.2f,0,null);
            var outer=new List<Vector2>();
            // The angle steps 0.698 rad, so nine points come to about 6.28 rad, one full turn. At
            // a multiplier of 0.9 the radius is 0.0468, and Hs raises it per point. The z value is
            // squeezed by 0.92 to give an uneven oval outline.
            for(int i=0;i<9;i++){float a=i*0.698f,r=0.052f*(0.9f+0.18f*Hs(i*3+1));outer.Add(new Vector2(Mathf.Cos(a)*r,Mathf.Sin(a)*r*0.92f));}
            PlateXZ(m,outer,0.003f,0.006f,parch,true);
            // This is the same 0.006 passed to PlateXZ above. The ring, glyphs, tubes and
            // ellipsoids below are all placed relative to c.top.
            c.top=0.006f;
            var ring=new List<Vector3>();
            // The loop runs i=0..28, so there are 29 points. The first and last both sit at angle
            // 0, so the ring closes on itself. It sits 0.0007 above c.top at radius 0.033.
            for(int i=0;i<=28;i++){float a=i/28f*6.28318f;ring.Add(new Vector3(Mathf.Cos(a)*0.033f,c.top+0.7e-3f,Mathf.Sin(a)*0.033f));}
            m.Path(ring,u=>0.0011f,rune,4,false,1f);
            // The Glyphs calls take this delegate built over c, not a free function, so the state
            // held in c travels with the delegate.
            var g=new System.Func<float,float,float>(c.vgg);
            Glyphs(m,g,0,0,0.0055f,0,3,rune,0.001f,6,0.033f);
            Glyphs(m,g,0,0,0.011f,0.3f,8,rune,0.0013f,1,0);
            var reg=new[]{new Vector2(-0.044f,0.012f),new Vector2(0.043f,-0.016f)};
            // Each pad is a short tube from c.top+0.0003 to c.top+0.0006, radius 0.0036, at one of
            // the two points in reg.
            for(int i=0;i<reg.Length;i++){var p=reg[i];m.Tube(new Vector3(p.x,c.top+0.3e-3f,p.y),new Vector3(p.x,c.top+0.6e-3f,p.y),0.0036f,0.0036f,trim,10,true);}
            m.Ellipsoid(new Vector3(0.030f,c.top,0.036f),Vector3.right*0.010f,Vector3.up*0.0012f,Vector3.forward*0.007f,boss,8,-Mathf.PI/2,Mathf.PI/2,0);
            m.Ellipsoid(new Vector3(-0.036f,c.top,-0.030f),Vector3.right*0.007f,Vector3.up*0.0012f,Vector3.forward*0.009f,boss,8,-Mathf.PI/2,Mathf.PI/2,0);
            return true;
        }
        case "HobgoblinBadge":
        {
            var iron=new GearMat(Cc(0.12f,0.12f,0.14f),0.7f,0.4f,0,null); var rim=new GearMat(Cc(0.26f,0.26f,0.30f),0.8f,0.5f,0,null);
            var bmat=new GearMat(Cc(0.62f,0.08f,0.07f),0,0.5f,0,null);
            var ring=new List<Vector2>{new Vector2(-0.035f,0.040f),new Vector2(0.035f,0.040f),new Vector2(0.038f,0.000f),new Vector2(0.030f,-0.025f),new Vector2(0.000f,-0.048f),new Vector2(-0.030f,-0.025f),new Vector2(-0.038f,0.000f)};
            PlateXZ(m,ring,0.003f,0.006f,rim,true);
            // Each outline point is scaled by 0.8 about the origin, so (-0.035,0.040) becomes
            // (-0.028,0.032). This gives a smaller inner plate with the same shape.
            var edgeRing=new List<Vector2>();foreach(var p in ring)edgeRing.Add(p*0.8f);
            PlateXZ(m,edgeRing,0.0075f,0.004f,iron,true);
            for(int i=0;i<3;i++){
            // For i=0,1,2 the bars sit at z=0.022, 0.006 and -0.010. The middle point of each bar
            // is 0.012 lower in z, which makes a V shape.
            float y=0.0105f; float z=0.022f-i*0.016f;
            var bar=new List<Vector3>{new Vector3(-0.024f,y,z+0.000f),new Vector3(0.000f,y,z-0.012f),new Vector3(0.024f,y,z+0.000f)};
            m.Path(bar,u=>0.0026f,bmat,6,true,0.5f);
            }
            var rivs=new[]{new Vector2(-0.027f,0.032f),new Vector2(0.027f,0.032f),new Vector2(0,-0.036f)};
            for(int i=0;i<rivs.Length;i++){var p=rivs[i];m.Ball(new Vector3(p.x,0.0105f,p.y),0.0028f,rim,8);}
            m.Tube(new Vector3(-0.030f,0.001f,0.000f),new Vector3(0.030f,0.001f,0.000f),0.0016f,0.0016f,rim,6,true);
            return true;
        }
        case "DuergarGreySteel":
        {
            var s=new ccs();
            float W=0.17f,D=0.036f;s.Hh=0.024f;float Hh=s.Hh;float bz=Hh*0.5f;
            var blade=new GearMat(Cc(0.5f,0.52f,0.56f),0.85f,0.45f,0,null); var edge=new GearMat(Cc(0.64f,0.66f,0.7f),0.85f,0.55f,0,null);
            var dark=new GearMat(Cc(0.32f,0.33f,0.37f),0.6f,0.3f,0,null);
            m.Box(new Vector3(0,bz,0),new Vector3(W,Hh,D),blade);
            // The two sign loops give the four corners (±0.085, ±0.018). A vertical tube runs from
            // height Hh down to 0 at each corner.
            foreach(int sx in new[]{-1,1}){
              foreach(int sz in new[]{-1,1}){
                m.Tube(new Vector3(sx*W*0.5f,Hh,sz*D*0.5f),new Vector3(sx*W*0.5f,0,sz*D*0.5f),0.0018f,0.0018f,edge,6,true);
              }
            }
            // These two tubes trace the long top edges at z=-D/2 and z=+D/2.
            m.Tube(new Vector3(-W*0.5f,Hh,-D*0.5f),new Vector3(W*0.5f,Hh,-D*0.5f),0.0020f,0.0020f,edge,6,true);
            m.Tube(new Vector3(-W*0.5f,Hh,D*0.5f),new Vector3(W*0.5f,Hh,D*0.5f),0.0020f,0.0020f,edge,6,true);
            // Subtracting 0.5 from each Hs value centers the 14 offsets around zero. Hs uses
            // different seeds for x (i*3) and z (i*7+1), so the two axes do not move in step.
            for(int i=0;i<14;i++)m.Ellipsoid(new Vector3((Hs(i*3)-.5f)*W*0.8f,Hh,(Hs(i*7+1)-.5f)*D*0.7f),Vector3.right*0.006f,Vector3.up*0.0007f,Vector3.forward*0.0045f,dark,8,-Mathf.PI/2,Mathf.PI/2,0);
            var f=new System.Func<float,float,float>(s.vgh);
            m.Box(new Vector3(0.05f,Hh+0.4e-3f,0),new Vector3(0.026f,0.0008f,0.02f),dark);
            Glyphs(m,f,0.05f,0,0.0075f,1.5708f,4,edge,0.0009f,1,0);
            return true;
        }
        case "GiantCarvingStone":
        {
            var s=new cct();
            s.hh=0.03f;s.a=0.07f;s.b=0.05f;float hh=s.hh,a=s.a,b=s.b;
            var stone=new GearMat(Cc(0.5f,0.5f,0.5f),0.05f,0.3f,0,"stone");
            var cut=new GearMat(Cc(0.2f,0.2f,0.22f),0,0.2f,0,null);
            m.Ellipsoid(new Vector3(0,hh*0.9f,0),Vector3.right*a,Vector3.up*hh,Vector3.forward*b,stone,22,-Mathf.PI/2,Mathf.PI/2,12,0,Mathf.PI*2,false);
            m.Ellipsoid(new Vector3(-0.012f,hh*0.7f,0.006f),Vector3.right*a*0.8f,Vector3.up*hh*0.8f,Vector3.forward*b*0.95f,stone,18,-Mathf.PI/2,Mathf.PI/2,10,0,Mathf.PI*2,false);
            var f=new System.Func<float,float,float>(s.vgi);
            Glyphs(m,f,-0.035f,0,0.012f,0.2f,2,cut,0.0013f,1,0);
            Glyphs(m,f,-0.005f,0.006f,0.012f,1.2f,6,cut,0.0013f,1,0);
            Glyphs(m,f,0.025f,-0.004f,0.012f,-0.4f,9,cut,0.0013f,1,0);
            var boss=new List<Vector3>();
            // Thirteen samples run from x=-0.045 to 0.045 in steps of 0.0075, all at z=0.026. Each
            // height is f(x,0.026)+0.0007, so the line follows f's surface and sits just above it.
            for(int i=0;i<=12;i++){float t=i/12f;float x=Mathf.Lerp(-0.045f,0.045f,t);boss.Add(new Vector3(x,f(x,0.026f)+0.7e-3f,0.026f));}
            m.Path(boss,u=>0.0009f,cut,4,true,1f);
            return true;
        }
        case "WightBarrowShard":
        {
            var bronze=new GearMat(Cc(0.1f,0.1f,0.14f),0.1f,0.65f,0,null); var runeGlow=new GearMat(Cc(0.8f,0.88f,0.95f),0,0.3f,0.2f,null);
            var ring=new List<Vector2>{new Vector2(-0.070f,0.004f),new Vector2(-0.045f,0.026f),new Vector2(-0.005f,0.020f),new Vector2(0.030f,0.034f),new Vector2(0.078f,0.000f),new Vector2(0.025f,-0.016f),new Vector2(-0.015f,-0.026f),new Vector2(-0.050f,-0.020f)};
            PlateXZ(m,ring,0.007f,0.014f,bronze,true);
            var boss=new List<Vector2>{new Vector2(0.050f,0.045f),new Vector2(0.065f,0.058f),new Vector2(0.078f,0.040f),new Vector2(0.060f,0.034f)};
            PlateXZ(m,boss,0.003f,0.006f,bronze,true);
            var ln=new List<Vector3>{new Vector3(-0.055f,0.0145f,0.002f),new Vector3(-0.005f,0.0145f,0.008f),new Vector3(0.040f,0.0145f,0.006f),new Vector3(0.070f,0.0145f,0.000f)};
            m.Path(ln,u=>0.0012f,new GearMat(Cc(0.55f,0.65f,0.85f),0,0.5f,0.5f,null),4,true,1f);
            m.Ellipsoid(new Vector3(-0.055f,0.004f,0),Vector3.right*0.016f,Vector3.up*0.005f,Vector3.forward*0.020f,runeGlow,10,-Mathf.PI/2,Mathf.PI/2,6,0,Mathf.PI*2,false);
            return true;
        }
        case "PhylacteryShard":
        {
            var amber=new GearMat(Cc(0.9f,0.55f,0.1f),0.1f,0.85f,0.3f,null); var glow=new GearMat(Cc(0.4f,1.0f,0.35f),0,0.4f,1.6f,null);
            var gold=new GearMat(Cc(0.86f,0.66f,0.24f),0.85f,0.55f,0,null);
            var ring=new List<Vector2>{new Vector2(-0.050f,-0.020f),new Vector2(-0.030f,0.030f),new Vector2(-0.005f,0.012f),new Vector2(0.012f,0.050f),new Vector2(0.030f,0.010f),new Vector2(0.060f,0.000f),new Vector2(0.025f,-0.015f),new Vector2(0.010f,-0.040f),new Vector2(-0.020f,-0.012f)};
            PlateXZ(m,ring,0.005f,0.008f,amber,true);
            var ln=new List<Vector3>{new Vector3(-0.035f,0.0095f,-0.012f),new Vector3(-0.015f,0.0095f,0.004f),new Vector3(0.005f,0.0095f,-0.004f),new Vector3(0.028f,0.0095f,0.008f)};
            m.Path(ln,u=>0.0014f,glow,5,true,1f);
            m.Box(new Vector3(-0.046f,0.009f,-0.018f),new Vector3(0.012f,0.005f,0.006f),gold);
            PlateXZ(m,new List<Vector2>{new Vector2(-0.020f,0.052f),new Vector2(0.000f,0.066f),new Vector2(0.018f,0.054f),new Vector2(0.004f,0.044f)},0.003f,0.005f,amber,true);
            return true;
        }
        case "BlightTwig":
        {
            var wood=new GearMat(Cc(0.12f,0.09f,0.08f),0,0.2f,0,"leather"); var ruin=new GearMat(Cc(0.5f,0.85f,0.2f),0,0.5f,0.8f,null);
            var thorn=new GearMat(Cc(0.18f,0.12f,0.10f),0,0.2f,0,null);
            var tips=new List<Vector3>();
            // Twig receives the empty tips list. The loop below adds one thorn per entry that tips
            // holds after the call; if tips is still empty, no thorns are added.
            Twig(m,new Vector3(-0.09f,0.008f,0),new Vector3(1,0.1f,0.1f),0.19f,0.0075f,2,3,wood,ruin,tips);
            int q=0;
            foreach(var tip in tips){
            // q++ alternates the side. The first tip gets +1 (z +0.006), the second -1, and so on.
            float side=(q++%2==0)?1f:-1f;
            m.Tube(tip+Vector3.up*0.003f,tip+new Vector3(0.003f,0.012f,side*0.006f),0.0022f,0.0003f,thorn,5,true);
            }
            return true;
        }
        case "DryadAcorn":
        {
            var nut=new GearMat(Cc(0.7f,0.46f,0.18f),0,0.8f,0.1f,null); var cupm=new GearMat(Cc(0.4f,0.3f,0.15f),0,0.3f,0,"scale"); var green=new GearMat(Cc(0.3f,0.65f,0.2f),0,0.5f,0.2f,null);
            // Radius is 0.0008 at u=0 and u=1 and peaks near 0.0218 where u^0.62 is 0.5 (u about
            // 0.33); the sine is clamped at zero, so the fractional power never gets
            // a negative base.
            m.Revolve(new Vector3(0,0,0),u=>0.0008f+0.021f*Mathf.Pow(Mathf.Max(0f,Mathf.Sin(Mathf.PI*Mathf.Pow(u,0.62f))),0.75f),0,0.052f,32,20,nut);
            m.Ball(new Vector3(0,0.0015f,0),0.0036f,new GearMat(Cc(1,0.8f,0.4f),0,0.6f,0.9f,null),8);
            m.Ellipsoid(new Vector3(0,0.030f,0),Vector3.right*0.0245f,Vector3.up*0.020f,Vector3.forward*0.0245f,cupm,20,0,Mathf.PI/2,10,0,Mathf.PI*2,false);
            m.Tube(new Vector3(0,0.048f,0),new Vector3(0.002f,0.062f,0),0.0028f,0.002f,cupm,8,true);
            m.Path(new Vector3[]{new Vector3(0.002f,0.060f,0),new Vector3(0.010f,0.066f,0.004f)},u=>0.001f,green,4,true,1f);
            // This first axis is not aligned with x. Its small y and z parts tilt the leaf
            // ellipsoid.
            m.Ellipsoid(new Vector3(0.016f,0.067f,0.006f),new Vector3(0.012f,0.002f,0.003f),Vector3.up*0.0015f,Vector3.forward*0.006f,green,10,-Mathf.PI/2,Mathf.PI/2,0);
            return true;
        }
        case "SatyrReed":
        {
            var pipe=new GearMat(Cc(0.78f,0.74f,0.4f),0,0.5f,0,null); var copper=new GearMat(Cc(0.55f,0.5f,0.25f),0,0.4f,0,null);
            var hold=new GearMat(Cc(0.12f,0.1f,0.06f),0,0.2f,0,null); var strap=new GearMat(Cc(0.6f,0.42f,0.22f),0,0.2f,0,"leather");
            // y equals r, so the pipe's bottom sits at height 0. Its radius narrows from 0.0075 to
            // 0.00675 along its length.
            float L=0.20f,r=0.0075f;float y=r;
            m.Tube(new Vector3(-L*0.5f,y,0),new Vector3(L*0.5f,y,0),r,r*0.9f,pipe,14,false);
            // The factors -0.28, 0 and 0.30 of L give bands at x=-0.056, 0 and 0.06. Each has a
            // slightly larger radius than the pipe.
            foreach(var pos in new[]{-0.28f,0.0f,0.30f}){float x=L*pos;
            m.Torus(new Vector3(x,y,0),Vector3.right,r*1.02f,0.0014f,copper,16,5);}
            m.Tube(new Vector3(-L*0.5f,y,0),new Vector3(-L*0.5f+0.0012f,y,0),r*.65f,r*.65f,hold,12,true);
            m.Tube(new Vector3(L*0.5f,y,0),new Vector3(L*0.5f+0.0012f,y,0),r*.6f,r*.6f,hold,12,true);
            // The three holes sit at x=0.024, 0.046 and 0.068, on top of the pipe between y+0.95r
            // and y+1.02r.
            foreach(var pos in new[]{0.12f,0.23f,0.34f}){float x=L*pos;
            m.Tube(new Vector3(x,y+r*0.95f,0),new Vector3(x,y+r*1.02f,0),r*0.36f,r*0.36f,hold,8,true);}
            // The four strap rings step by 0.0032 from x=-0.076 to -0.0664.
            for(int i=0;i<4;i++)m.Torus(new Vector3(-L*0.38f+i*0.0032f,y,0),Vector3.right,r*1.05f,0.0012f,strap,14,4);
            return true;
        }
        case "GoblinFetish":
        {
            var bone=new GearMat(Cc(0.82f,0.77f,0.62f),0,0.3f,0,"stone"); var cord=new GearMat(Cc(0.62f,0.12f,0.1f),0,0.2f,0,"leather");
            var thong=new GearMat(Cc(0.45f,0.34f,0.2f),0,0.2f,0,"leather"); var bead=new GearMat(Cc(0.3f,0.5f,0.5f),0.1f,0.8f,0,null);
            var hide=new GearMat(Cc(0.55f,0.2f,0.12f),0,0.3f,0,null);
            float y=0.01f;
            Bone(m,new Vector3(-0.045f,y,-0.030f),new Vector3(0.045f,y,0.030f),0.0062f,bone);
            Bone(m,new Vector3(-0.040f,y+0.011f,0.032f),new Vector3(0.040f,y+0.011f,-0.032f),0.0058f,bone);
            // The four cord rings grow by 0.0006 per ring, from 0.0105 to 0.0123. They share one
            // axis, normalized from (1,0.1,0).
            for(int i=0;i<4;i++)m.Torus(new Vector3(0,y+0.0055f,0),new Vector3(1,0.1f,0).normalized,0.0105f+i*0.0006f,0.0012f,cord,16,4);
            var loop=new List<Vector3>();
            // There are 19 points from angle 0 to 2π on a circle of radius 0.026 centered at
            // z=0.06. The first and last points meet, which closes the loop.
            for(int i=0;i<=18;i++){float a=i/18f*6.28318f;loop.Add(new Vector3(Mathf.Cos(a)*0.026f,y+0.0055f+0.0002f,0.06f+Mathf.Sin(a)*0.026f));}
            m.Path(loop,u=>0.0012f,thong,5,true,1f);
            m.Path(new Vector3[]{new Vector3(0,y+0.0055f,0.012f),new Vector3(0.002f,y+0.0055f,0.035f)},u=>0.0012f,thong,5,true,1f);
            // The offsets scaled by 1.2 put the beads at z=0.042, 0.06 and 0.078, all at x=0.026.
            foreach(var off in new[]{-0.015f,0.0f,0.015f})m.Ball(new Vector3(0.026f,y+0.0055f,0.06f+off*1.2f),0.0042f,bead,8);
            var flap=new List<Vector2>{new Vector2(0,0),new Vector2(0.010f,0.012f),new Vector2(0.026f,0.014f),new Vector2(0.038f,0),new Vector2(0.026f,-0.012f),new Vector2(0.010f,-0.011f)};
            // ConvertAll shifts the flap outline by (-0.07,-0.045) before it is plated, so (0,0)
            // becomes (-0.07,-0.045).
            PlateXZ(m,flap.ConvertAll(p=>new Vector2(p.x-0.07f,p.y-0.045f)),0.004f,0.0012f,hide,false);
            m.Tube(new Vector3(-0.075f,0.0046f,-0.045f),new Vector3(-0.026f,0.0046f,-0.045f),0.0007f,0.0004f,bone,4,true);
            return true;
        }
        default: return PotionPartsFix10f(m,id);
        }
    }
    /// <summary>
    /// H sets the beak's thickness through R=H/2. hook pulls the upper tip toward -z by hook·u³.
    /// gap separates the upper and lower parts in z.
    /// </summary>
    private static void BeakBuild(GearMesh m,float L,float H,float hook,float gap,Color baseC,Color midC,Color tipC,Color ridgeC,bool nostril)
    {
        var body=new GearMat(midC,0,0.06f,0,null);var tip=new GearMat(tipC,0,0.05f,0,null);
        var mid=new GearMat(Color.Lerp(midC,tipC,0.25f),0,0.05f,0,null);var ridge=new GearMat(ridgeC,0,0.08f,0,null);
        var baseM=new GearMat(baseC,0,0.05f,0,null);
        int UN=16;var up=new List<Vector3>();var dn=new List<Vector3>();
        float R=H*0.5f;
        // The z value, yy, goes from gap+0.9R at u=0 to gap-hook at u=1. There are 17 samples,
        // since UN=16.
        for(int i=0;i<=UN;i++){float u=i/(float)UN;float yy=gap+R*(1-u)*0.9f-hook*u*u*u;
        up.Add(new Vector3(L*u,R*.9f,yy));
        // The lower centerline covers only 0.82 of L. Its z goes from -gap-0.85R at u=0 to
        // -gap+0.004 at u=1.
        float z=u*0.82f;dn.Add(new Vector3(L*z,R*0.80f,-gap-R*(1-u)*0.85f+0.004f*u*u));}
        // The radius goes from R+0.0012 at the base to 0.0012 at the tip. The 0.0012 floor keeps
        // the tip from shrinking to zero.
        System.Func<float,float> rad = u=>R*(1-Mathf.Pow(u,0.85f))+0.0012f;
        PathTip(m,up,rad,body,tip,0.8f,10);
        m.Path(dn,u=>R*0.85f*(1-Mathf.Pow(u,0.9f))+0.0014f,mid,10,true,1f);
        // The ridge reuses rad at each sample's u and stops two samples short of the tip (i ≤ 14).
        // It is raised by 0.85 of the local radius and pushed 0.15 of it toward +z.
        var ridgeL=new List<Vector3>();for(int i=0;i<=UN-2;i++){var p=up[i];float rr=rad(i/(float)UN);ridgeL.Add(new Vector3(p.x,p.y+rr*0.85f,p.z+rr*0.15f));}
        m.Path(ridgeL,u=>0.0013f,ridge,4,true,1f);
        // Each base collar runs 0.0016 backward along -x from the beak root. Its radius is
        // slightly wider than that beak part, 1.12R for the upper and 0.98R for the lower.
        m.Tube(new Vector3(0,R*.9f,gap+R*.05f),new Vector3(-0.0016f,R*.9f,gap+R*.05f),R*1.12f,R*1.12f,baseM,16,true);
        m.Tube(new Vector3(0,R*.8f,-gap-R*.1f),new Vector3(-0.0016f,R*.8f,-gap-R*.1f),R*0.98f,R*0.98f,baseM,16,true);
        // The nostril sits at up[3], which is u=0.1875, offset by half of R in both y and z.
        if(nostril)m.Ellipsoid(up[3]+new Vector3(0,R*.5f,R*.5f),Vector3.right*R*.3f,Vector3.up*R*.2f,Vector3.forward*R*.18f,tip,8,-Mathf.PI/2,Mathf.PI/2,0);
    }
}
}
