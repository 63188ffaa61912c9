/*
 * Helpers that build potion geometry: a scale-surface height function, a three-strand braid of
 * tubes along a point path, and uniform curve sampling.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace FairyRace{public static partial class FefPotionModels{
/// <summary>
/// Maps x to u in 0..1 (x=0 gives u=0.5) and returns 0 wherever z lies outside the narrowed
/// half-width.
/// </summary>
static float ScaleY(float x,float z,float len,float wid,float thick){float minY=Mathf.Max(thick*0.55f,0.0016f);wid*=0.85f;float u=Mathf.Clamp01(x/len+0.5f);float hw=GearMesh.ScaleHw(u,wid);if(hw<1e-5f||Mathf.Abs(z)>hw)return 0;return GearMesh.ScaleTopY(u,z/hw,len,wid,minY,minY*2.4f);}
/// <summary>
/// Strands are offset by 2.0944 radians, a third of a turn; the last point takes its tangent from
/// the previous point.
/// </summary>
static void Braid(GearMesh m,IList<Vector3> pts,float r,GearMat[] mats,Func<float,float> scale=null){for(int s=0;s<3;s++){var pl=new List<Vector3>();for(int k=0;k<pts.Count;k++){Vector3 p=pts[k];Vector3 t=k<pts.Count-1?pts[k+1]-p:p-pts[k-1];t=Vector3.Cross(t.normalized,Vector3.up);var b=t.normalized;float ph=k*0.9f+s*2.0944f;float rr=scale==null?1:scale((float)k/(pts.Count-1));pl.Add(p+(b*Mathf.Sin(ph)*1.1f+Vector3.up*Mathf.Cos(ph*2)*0.5f)*r*rr);}m.Path(pl,u=>r*(scale==null?1f:scale(u)),mats[s%mats.Length],7,true);}}
/// <summary>
/// Gives n+1 points, both ends included.
/// </summary>
static List<Vector3> Curve(Func<float,Vector3> f,int n){var l=new List<Vector3>();for(int i=0;i<=n;i++)l.Add(f((float)i/n));return l;}
}}
