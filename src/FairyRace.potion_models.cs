/*
 * Builds meat and feather meshes from primitives on a GearMesh: a rib rack (raw or cooked), a bear
 * steak, a fin steak (raw or seared) and a feather, plus a check for kit ids. Each meat builder
 * passes an eight- or ten-point outline to F3Smooth, extrudes it with Plate as a slab of thickness
 * th starting at y=0, then places fat, bone and streak details at heights derived from th. Outline
 * point selection also uses the class values RingR and RingY.
 */
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FairyRace {
public static partial class FefPotionModels {
private static void F3Rack(GearMesh m, bool cooked){
 GearMat dark=cooked?F3M(0.42f,0.2f,0.1f,0,0.55f):F3M(0.4f,0.08f,0.11f,0,0.28f);
 GearMat brown=cooked?F3M(0.78f,0.6f,0.34f,0,0.6f):F3M(0.92f,0.86f,0.74f);
 GearMat pot=cooked?F3M(0.72f,0.62f,0.42f,0,0.35f):F3M(0.9f,0.85f,0.72f,0,0.35f);
 GearMat meat=cooked?F3M(0.18f,0.1f,0.06f,0,0.4f):pot;
 // The cooked rack's slab thickness is RingY, while its width pw and depth ph shrink from 0.125
 // and 0.042 to 0.10 and 0.034.
 float pw=cooked?0.10f:0.125f, ph=cooked?0.034f:0.042f, th=cooked?RingY:0.042f;
 List<Vector2> plate=F3Smooth(new Vector2[]{new Vector2(-pw,-ph*0.8f),new Vector2(-pw*0.3f,-ph),new Vector2(pw*0.6f,-ph*0.95f),new Vector2(pw,-ph*0.6f),new Vector2(pw*1.02f,ph*0.4f),new Vector2(pw*0.5f,ph*0.95f),new Vector2(-pw*0.4f,ph),new Vector2(-pw,ph*0.7f)},5);
 m.Plate(plate,new Vector3(0,th*0.5f,0),Vector3.right,Vector3.forward,th,dark,true);
 List<Vector3> dip=new List<Vector3>();
 // Eleven points run across x from -0.9pw to 0.92pw along z=-0.92ph, just inside the front edge of
 // the outline.
 for(int i=0;i<=10;i++){float t=Mathf.Lerp(-pw*0.9f,pw*0.92f,i/10f);dip.Add(new Vector3(t,th*0.9f,-ph*0.92f));}
 m.Path(dip,u=>th*0.2f,brown,7,true);
 int bones=6;
 // Six ribs are spread evenly from -0.78pw to 0.78pw. For the raw rack, pw=0.125 gives a spacing
 // of 1.56*0.125/5=0.039, so x runs -0.0975, -0.0585 and so on.
 for(int b=0;b<bones;b++){float x=Mathf.Lerp(-pw*0.78f,pw*0.78f,b/(float)(bones-1));
   List<Vector3> bone=new List<Vector3>{new Vector3(x,th*0.55f,ph*0.2f),new Vector3(x+0.002f,th*0.62f,ph*0.95f),new Vector3(x+0.008f,th*0.45f,ph+0.045f),new Vector3(x+0.015f,th*0.18f,ph+0.085f)};
   m.Path(bone,u=>0.0062f-0.0018f*u,pot,8,true);
   // bone[3] is the last path point, so the ball caps the outer rib end.
   m.Ball(bone[3]+Vector3.right*0.0006f,0.0052f,meat,8);}
 // Details sit 0.0007 above the top face so they are not coplanar with it. The raw rack gets four
 // streaks whose z values step by g/3.
 if(cooked) F3Grill(m,plate,th+0.0007f,0.016f,new Vector2(0.55f,1f),F3M(0.1f,0.05f,RingY,0,0.3f),0.0026f);
 else for(int g=0;g<4;g++) m.Path(new List<Vector3>{new Vector3(-pw*0.7f,th+0.0005f,Mathf.Lerp(-ph*0.5f,ph*0.6f,g/3f)),new Vector3(0,th+0.0005f,Mathf.Lerp(-ph*0.45f,ph*0.55f,g/3f)+0.004f),new Vector3(pw*0.7f,th+0.0005f,Mathf.Lerp(-ph*0.5f,ph*0.6f,g/3f))},u=>0.0018f,F3M(0.78f,0.55f,0.55f),5,true);
}
private static void F3BearSteak(GearMesh m){
 GearMat meat=F3M(0.52f,0.1f,0.1f,0,0.3f), fat=F3M(0.93f,0.87f,0.72f,0,0.4f), bone=F3M(0.9f,0.86f,0.74f,0,0.35f), hl=F3M(0.7f,0.3f,0.3f,0,0.4f);
 float th=0.04f;
 List<Vector2> outline=F3Smooth(new Vector2[]{new Vector2(-0.075f,0.005f),new Vector2(-0.05f,0.042f),new Vector2(0.01f,0.055f),new Vector2(0.062f,0.032f),new Vector2(0.078f,-0.012f),new Vector2(0.05f,-0.048f),new Vector2(-0.01f,-0.052f),new Vector2(-0.055f,-0.035f)},5);
 m.Plate(outline,new Vector3(0,th*0.5f,0),Vector3.right,Vector3.forward,th,meat,true);
 List<Vector3> f=new List<Vector3>();
 // Keeps only outline points with y above RingR and x above -0.05. The fat path needs at least
 // three of them.
 for(int i=0;i<outline.Count;i++) if(outline[i].y>RingR-0f*outline[i].x&&outline[i].x>-0.05f) f.Add(new Vector3(outline[i].x,th*0.52f,outline[i].y*0.99f));
 if(f.Count>2) m.Path(f,u=>th*0.32f,fat,8,true);
 m.Torus(new Vector3(-0.026f,th+0.001f,-0.004f),Vector3.up,0.0125f,0.0042f,bone,16,6);
 m.Ball(new Vector3(-0.026f,th+0.0015f,-0.004f),0.0085f,F3M(0.55f,0.3f,0.25f,0,0.3f),8);
 for(int i=0;i<3;i++) m.Path(new List<Vector3>{new Vector3(0,th+0.0006f,-0.03f+i*0.026f),new Vector3(0.03f,th+0.0006f,-0.03f+i*0.026f+0.006f),new Vector3(0.055f,th+0.0006f,-0.026f+i*0.026f)},u=>0.0018f,hl,5,true);
}
private static void F3FinSteak(GearMesh m, bool seared){
 GearMat meat=seared?F3M(0.5f,0.3f,0.2f,0,0.55f):F3M(0.8f,0.52f,0.52f,0,0.35f);
 GearMat bone=seared?F3M(0.3f,0.26f,0.24f,0,0.45f):F3M(0.42f,0.45f,0.5f,0,0.45f);
 float sc=seared?0.9f:1f, th=seared?0.026f:0.032f;
 List<Vector2> outline=F3Smooth(new Vector2[]{new Vector2(-0.070f,-0.045f),new Vector2(-0.062f,-0.005f),new Vector2(-0.035f,0.035f),new Vector2(0.005f,0.055f),new Vector2(0.050f,0.070f),new Vector2(0.036f,0.035f),new Vector2(0.036f,0.000f),new Vector2(0.050f,-0.025f),new Vector2(0.070f,-0.045f),new Vector2(0.000f,-0.052f)},5);
 // The outline is scaled in place before bar selection, so the bounds on the next filter are
 // multiplied by sc as well.
 for(int i=0;i<outline.Count;i++) outline[i]*=sc;
 m.Plate(outline,new Vector3(0,th*0.5f,0),Vector3.right,Vector3.forward,th,meat,true);
 List<Vector3> bar=new List<Vector3>();
 for(int i=0;i<outline.Count;i++){Vector2 q=outline[i]; if(q.y>-0.030f*sc && q.x<0.055f*sc && (q.x<0.004f || q.y>RingY*sc) && q.x<0.050f*sc+0.001f && q.y>=-0.030f*sc) bar.Add(new Vector3(q.x,th*0.5f,q.y));}
 if(bar.Count>2) m.Path(bar,u=>th*0.55f,bone,8,true);
 if(seared) F3Grill(m,outline,th+0.0007f,0.017f,new Vector2(1f,0.5f),F3M(0.09f,0.05f,0.04f,0,0.3f),0.0026f);
 else for(int i=0;i<3;i++) m.Path(new List<Vector3>{new Vector3(-0.045f,th+0.0006f,-0.025f+i*0.02f),new Vector3(-0.005f,th+0.0006f,-0.020f+i*0.02f),new Vector3(0.025f,th+0.0006f,-0.030f+i*0.02f)},u=>0.0015f,F3M(0.9f,0.75f,0.75f),5,true);
}
private static Vector3 V(float x,float y,float z){return new Vector3(x,y,z);}
private static void Feather(GearMesh m, Vector3 o, float len, float wid, GearMat vane, GearMat quill, GearMat bar, bool bars){
 List<Vector3> curve=new List<Vector3>();
 // Eleven quill points bend upward by 0.012t², plus a small sine term.
 for(int i=0;i<=10;i++){float t=i/10f; curve.Add(o+V(len*t,0.004f*Mathf.Sin(t*3f)*len*6f*0.1f+0.012f*t*t,0));}
 m.Path(curve,u=>Mathf.Lerp(0.0048f,0.0014f,u),quill,7,true);
 // u takes the values i/26 for i=1..25, so it never reaches 0 or 1. The barb length h peaks where
 // u^0.7 is near 0.5 and never drops below 0.002.
 for(int i=1;i<26;i++){float u=i/26f; Vector3 p=o+V(len*u*0.96f,0.012f*u*u,0); float h=wid*Mathf.Sin(Mathf.Pow(u,0.7f)*Mathf.PI)*(1f-0.2f*u)+0.002f;
  // s mirrors each barb to both sides in z. When bars is set, i=4,8,…,24 use the bar material,
  // giving six barbs per side.
  foreach(float s in new float[]{-1f,1f}) m.Tube(p,p+V(h*0.55f,0.011f*h/wid,s*h),0.0034f,0.0012f,bars&&i%4==0?bar:vane,5,true);}
}
/// <summary>
/// Array.IndexOf returns -1 when id is not in KitIds, so the result is true only if some entry
/// equals id.
/// </summary>
public static bool IsKit(string id){return System.Array.IndexOf(KitIds,id)>=0;}
}
}
