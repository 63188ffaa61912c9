/*
 * Trims the skin shell mesh around a waist band chosen by the current fit key, and measures and
 * classifies skinned meshes against the body. ShellWaistHideApply finds the Hips height from the
 * inverse bind poses and marks bones by name. It then either drops triangles inside the band or
 * cuts captured triangles at the band's upper line, appending interpolated vertices. It also
 * stores per-bone arm and shin flags, the cut height and several indices in fields on the
 * instance. SkinSpan bakes the shell to measure its height range, PaintTwin judges whether a worn
 * piece only repeats the body's paint texture, and the Sk helpers group and chain bones and do
 * frame and closest-point geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace {
    public partial class FefRaceModelBody : MonoBehaviour {
        /// <summary>
        /// Returns how many triangles were removed whole; clipped triangles are not counted. When
        /// bind holds one entry per vertex, each new cut vertex gets an entry too, so it stays
        /// parallel to the mesh's vertices.
        /// </summary>
        private int ShellWaistHideApply(Mesh shell, Transform[] rbones, Matrix4x4[] rbp, float unit, Vector3[] rv, BoneWeight[] rbw, List<KeyValuePair<int, float>[]> bind=null) {
            RaceModel.WaistHideRow band = RaceModel.WaistHideRowFor(FitKeyNow);
            // These fields are reset before any early return, so a missing row or Hips bone leaves
            // no state from an earlier call.
            this.m_whTickFrame = 0;
            this.m_whDead = new HashSet<long>();
            this.m_whCoverLogged = false;
            if (band == null || shell == null) {
                RaceModel.LastWaistHide = "waist hide: no row for " + FitKeyNow;
                return 0;
            }
            // The Hips bone of this rig, where the row's heights start
            int hips = -1;
            // The loop is bounded by both arrays, so rbp[hips] is always a valid index below.
            for (int i = 0; i < rbones.Length && i < rbp.Length; ++i)
                if (rbones[i] != null && rbones[i].name.EndsWith("Hips")) { hips = i; break; }
            if (hips < 0) { RaceModel.LastWaistHide = "waist hide: no Hips bone"; return 0; }
            // Inverting the Hips bind pose gives that bone's placement in mesh space, and its
            // origin's y is the Hips height. cm turns mesh units into centimetres: with unit 1,
            // 0.2 mesh units above Hips reads as 20 cm.
            Matrix4x4 hipsWorld = rbp[hips].inverse;
            float hipsY = hipsWorld.MultiplyPoint3x4(Vector3.zero).y, cm = unit * 100f;
            // The bones to discard by name
            bool[] drop = new bool[rbones.Length];
            // A bone is dropped if its name ends with any of the row's bone names; the first match
            // is enough.
            for (int i = 0; i < rbones.Length; ++i)
                if (rbones[i] != null)
                    foreach (string s in band.Bones)
                        if (rbones[i].name.EndsWith(s)) { drop[i] = true; break; }

// The two sub rows classify by the same bone names
this.m_whArm=new bool[rbones.Length];
this.m_whShin=new bool[rbones.Length];

this.m_whCutY=float.NaN;
for(int ii=0;ii<rbones.Length;++ii)
if(rbones[ii]!=null)
{
string nm=rbones[ii].name;
// Arm flags cover shoulders, arms, hands and finger bones. Shin flags cover lower legs, feet and
// toes, and names ending in UpLeg (thighs) are left out.
if((nm.Contains("Arm")&&!nm.EndsWith("UpLeg"))||nm.Contains("Hand")||nm.Contains("Shoulder")||nm.Contains("Thumb")||nm.Contains("Index")||nm.Contains("Middle")||nm.Contains("Ring")||nm.Contains("Pinky"))this.m_whArm[ii]=true;
if((nm.EndsWith("Leg")&&!nm.EndsWith("UpLeg"))||nm.Contains("Foot")||nm.Contains("Toe"))this.m_whShin[ii]=true;

}
// m_whCutY stays NaN unless clip mode is on.
if(RaceModel.WaistHideClip)this.m_whCutY=hipsY+band.Hi/cm;
                this.m_whHipsIdx=hips; this.m_whUnit=unit; this.m_whHi=band.Hi;
                this.m_whRefIdx=-1; for(int ri2=0;ri2<rbones.Length;++ri2)
                if(rbones[ri2]!=null&&rbones[ri2].name.EndsWith("Spine2")){this.m_whRefIdx=ri2;break;}
                // In clip mode the tick frame is set 45 frames ahead; otherwise it is 0.
                this.m_whTickFrame=RaceModel.WaistHideClip?Time.frameCount+45:0;
                // Import: drop every shell triangle that a waist bone drives
                var pos = new List<Vector3>(shell.vertices);
                var wts = new List<BoneWeight>(shell.boneWeights);
                int[] tris = shell.GetTriangles(0);
                var keep = new List<int>(tris.Length);
                int dropped = 0;
int clip=0;
                if (!RaceModel.WaistHideClip) {
                    for (int i = 0; i + 2 < tris.Length; i += 3) {
                        // Import mode tests the centroid height in centimetres above Hips and only
                        // the first corner's main bone. Example: Lo 0, Hi 20, centroid 0.1 units
                        // above Hips with unit 1 gives h = 10, so the triangle is dropped if that
                        // bone is marked.
                        float h = ((pos[tris[i]].y + pos[tris[i + 1]].y + pos[tris[i + 2]].y) / 3f - hipsY) * cm;
                        int bi = wts[tris[i]].boneIndex0;
                        if (h >= band.Lo && h <= band.Hi && bi >= 0 && bi < drop.Length && drop[bi]) dropped++;
                        else { keep.Add(tris[i]); keep.Add(tris[i + 1]); keep.Add(tris[i + 2]); }
                    }
                    // The mesh is rewritten only when something was removed.
                    if (dropped > 0) shell.SetTriangles(keep, 0);
                }
                // Clip: cut the captured triangles at the band's upper line and keep
                // what lies above it.
                else {
                    var nrm = new List<Vector3>(shell.normals);
                    var uv  = new List<Vector2>(shell.uv);
                    // Normals and UVs are carried only when there is one per vertex; otherwise
                    // they are left untouched.
                    bool hasN = nrm.Count == pos.Count, hasUv = uv.Count == pos.Count;
                    bool hasBind = bind != null && bind.Count == pos.Count;
                    float cutY = hipsY + band.Hi / cm;
                    // Cut adds the point on edge a-b that lies on the cut line. With ha 0.02 and
                    // hb -0.06, t = 0.02 / 0.08 = 0.25. The new vertex copies the nearer end's
                    // bone weights instead of blending them, and equal heights fall back to the
                    // midpoint.
                    int Cut(int a, int b) {
                        float ha = pos[a].y - cutY, hb = pos[b].y - cutY;
                        float t = Mathf.Abs(ha - hb) < 1e-9f ? 0.5f : ha / (ha - hb);
                        int ni = pos.Count;
                        pos.Add(new Vector3(Mathf.Lerp(pos[a].x, pos[b].x, t), cutY, Mathf.Lerp(pos[a].z, pos[b].z, t)));
                        if (hasN) nrm.Add(Vector3.Lerp(nrm[a], nrm[b], t).normalized);
                        if (hasUv) uv.Add(Vector2.Lerp(uv[a], uv[b], t));
                        wts.Add(t < 0.5f ? wts[a] : wts[b]);
                        if (hasBind) bind.Add(MixBind(bind[a], bind[b]));
                        return ni;
                    }
                    float lowY = hipsY + band.Lo / cm;
                    for (int i = 0; i + 2 < tris.Length; i += 3) {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        float y = (pos[a].y + pos[b].y + pos[c].y) / 3f;
                        // A triangle is captured when the SetWeight values of its corners against
                        // the drop flags average above 0.5 and its centroid is at or above the
                        // band's lower line.
                        float wsum = (SetWeight(wts[a], drop) + SetWeight(wts[b], drop) + SetWeight(wts[c], drop)) / 3f;
                        bool clipped = wsum > 0.5f && y >= lowY;
// With WaistHideAll on, a triangle is also captured when its corners' arm and shin sums are each
// under 1.5.
if(!clipped&&RaceModel.WaistHideAll)
{
float arm=SetWeight(wts[a],this.m_whArm)+SetWeight(wts[b],this.m_whArm)+SetWeight(wts[c],this.m_whArm);
float shn=SetWeight(wts[a],this.m_whShin)+SetWeight(wts[b],this.m_whShin)+SetWeight(wts[c],this.m_whShin);
if(arm<1.5f&&shn<1.5f)clipped=true;
}
                        if (!clipped) { keep.Add(a); keep.Add(b); keep.Add(c); continue; }
                        // Corners at or above the cut line survive, so a captured triangle lying
                        // fully above it is kept as it is.
                        bool ka = pos[a].y >= cutY, kb = pos[b].y >= cutY, kc = pos[c].y >= cutY;
                        int nk = (ka ? 1 : 0) + (kb ? 1 : 0) + (kc ? 1 : 0);
                        if (nk == 3) { keep.Add(a); keep.Add(b); keep.Add(c); continue; }
                        if (nk == 0) { dropped++; continue; }
                        clip++;
                        int[] vv = { a, b, c };
                        bool[] kk = { ka, kb, kc };
                        if (nk == 1) {
                            // one vertex above the line: a smaller triangle on the skin
                            int k = kk[0] ? 0 : kk[1] ? 1 : 2;
                            int p0 = vv[k], p1 = vv[(k + 1) % 3], p2 = vv[(k + 2) % 3];
                            int c1 = Cut(p0, p1), c2 = Cut(p0, p2);
                            int[] cr = { p0, c1, c2 };
                            keep.Add(cr[0]); keep.Add(cr[1]); keep.Add(cr[2]);
                        } else {
                            // one vertex below: the quad over it, cut in two
                            int k = kk[0] ? (kk[1] ? 2 : 1) : 0;
                            int q0 = vv[k], q1 = vv[(k + 1) % 3], q2 = vv[(k + 2) % 3];
                            int c1 = Cut(q0, q1), c2 = Cut(q0, q2);
                            int[] t1 = { c1, q1, q2 }; keep.Add(t1[0]); keep.Add(t1[1]); keep.Add(t1[2]);
                            int[] t2 = { c1, q2, c2 }; keep.Add(t2[0]); keep.Add(t2[1]); keep.Add(t2[2]);
                        }
                    }
                    // Vertices are set before triangles because the new triangles index the
                    // appended vertices, which SetTriangles checks against the current vertex
                    // count.
                    if (dropped > 0 || clip > 0) {
                        // Append the new vertices and rewrite the fully captured triangles
                        shell.SetVertices(pos);
                        if (hasN) shell.SetNormals(nrm);
                        if (hasUv) shell.SetUVs(0, uv);
                        shell.boneWeights = wts.ToArray();
                        shell.SetTriangles(keep, 0);
                    }
                }
                // added stays 0 in this method and is reported as 0.
                int added = 0;
                string intext = "waist hide " + this.FitKeyNow + ": band " + band.Lo.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ".." + band.Hi.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " cm above Hips (Hips at " + (hipsY * cm).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " cm mesh height), bones " + string.Join(",", band.Bones) + ": " + dropped + " of " + (tris.Length / 3) + " shell triangles dropped, " + clip + " clipped (clip " + RaceModel.WaistHideClip + "), " + added + " body vertices shown again";
                RaceModel.LastWaistHide = intext;
                Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastWaistHide);
                return dropped;
        }

        /// <summary>
        /// Heights are given relative to the body's transform y. It returns false when the shell is
        /// missing or inactive, or when no triangle uses any of its vertices.
        /// </summary>
        public bool SkinSpan(out float minY, out float maxY, out float headY, out string found) {

// The painted shell's vertical span, over the vertices its triangles use
            minY = maxY = headY = 0f; found = "-";
            var src=this.m_shell; if (src == null || src.sharedMesh == null || !src.gameObject.activeInHierarchy) return false;
            float bodyY = base.transform.position.y;
            var head = Utils.FindChild(base.transform, "Head");
            if (head != null) headY = head.position.y - bodyY;
            // updateWhenOffscreen is forced on only for the bake and then restored. BakeMesh with
            // useScale true gives local positions, which TransformPoint then takes to world space.
            var baked=new Mesh(); bool was=src.updateWhenOffscreen; src.updateWhenOffscreen=true;
            src.BakeMesh(baked,true); src.updateWhenOffscreen=was;
            var verts=new List<Vector3>(); baked.GetVertices(verts); int[] tris=baked.triangles;
            UnityEngine.Object.Destroy(baked);
            if (verts.Count==0 || tris.Length<=0) return false;
            // Only vertices referenced by a triangle count, so unused vertices left over from
            // clipping do not widen the span.
            var used=new bool[verts.Count];
            foreach(int t in tris) if (t>=0&&t<used.Length) used[t]=true;
            minY=float.MaxValue; maxY=float.MinValue; int n=0;
            for (int vi=0;vi<verts.Count;vi++){
                if(!used[vi])continue;
                n++;
                float y=src.transform.TransformPoint(verts[vi]).y-bodyY;
                if(y<minY)minY=y; if(y>maxY)maxY=y;
            }
            if(n==0)return false;
            found=src.name+" ("+src.sharedMesh.name+", "+n+" used verts)";
            return true;
        }

private static int SkGroup(string nm)
{
// Returns 0 for unsided bones, 1 or 2 for left or right leg, foot and toe bones, and 3 or 4 for
// other left or right bones. For example, LeftForeArm gives 3.
bool l=nm.StartsWith("Left"),r=nm.StartsWith("Right");
if(!l&&!r)return 0;
bool leg=nm.Contains("Leg")||nm.Contains("Foot")||nm.Contains("Toe");
if(!leg)return l?3:4;
return l?1:2;
}
// The bone one step further out, through Valheim's skeleton names
private static string SkChild(string nm)
{
// Every spine bone leads straight to Neck. A leg chain runs LeftUpLeg, LeftLeg, LeftFoot,
// LeftToeBase, then null.
if(nm=="Hips"||nm=="Spine"||nm=="Spine1"||nm=="Spine2")return "Neck";
if(nm=="Neck")return "Head";
string s=nm.StartsWith("Left")?"Left":nm.StartsWith("Right")?"Right":null;
if(s==null)return null;
string r=nm.Substring(s.Length);
if(r=="UpLeg")return s+"Leg"; if(r=="Leg")return s+"Foot"; if(r=="Foot")return s+"ToeBase";
if(r=="Shoulder")return s+"Arm"; if(r=="Arm")return s+"ForeArm"; if(r=="ForeArm")return s+"Hand";
return null;
}
// An orthonormal frame around the bone's own direction, so examples posed any way compare fairly
private static void SkFrame(Vector3 fc,out Vector3 fa,out Vector3 fu,out Vector3 fw)
{
fa=fc.normalized;
// Removes the part of forward that lies along the bone. If less than 0.3 remains, the bone is
// nearly parallel to forward, so right is used instead.
fu=Vector3.forward-fa*Vector3.Dot(Vector3.forward,fa);
if(fu.magnitude<0.3f)fu=Vector3.right-fa*Vector3.Dot(Vector3.right,fa);
fu.Normalize(); fw=Vector3.Cross(fa,fu).normalized;
}
// The closest point on a triangle, with its barycentric weights
private static Vector3 SkClosest(Vector3 p,Vector3 a,Vector3 b,Vector3 c,out Vector3 bary)
{
// Tests the Voronoi regions in turn: corner a, corner b, edge ab, corner c, edge ac, edge bc, then
// the interior. The Max guards stop degenerate triangles from dividing by zero. The weights always
// sum to 1.
Vector3 ab=b-a,ac=c-a,ap=p-a;
float d1=Vector3.Dot(ab,ap),d2=Vector3.Dot(ac,ap);
if(d1<=0f&&d2<=0f){bary=new Vector3(1,0,0);return a;}
Vector3 bp=p-b;
float d3=Vector3.Dot(ab,bp),d4=Vector3.Dot(ac,bp);
if(d3>=0f&&d4<=d3){bary=new Vector3(0,1,0);return b;}
float vc=d1*d4-d3*d2;
if(vc<=0f&&d1>=0f&&d3<=0f){float v=d1/Mathf.Max(1e-12f,d1-d3);bary=new Vector3(1-v,v,0);return a+ab*v;}
Vector3 cp=p-c;
float d5=Vector3.Dot(ab,cp),d6=Vector3.Dot(ac,cp);
if(d6>=0f&&d5<=d6){bary=new Vector3(0,0,1);return c;}
float vb=d5*d2-d1*d6;
if(vb<=0f&&d2>=0f&&d6<=0f){float w=d2/Mathf.Max(1e-12f,d2-d6);bary=new Vector3(1-w,0,w);return a+ac*w;}
float va=d3*d6-d5*d4;
if(va<=0f&&(d4-d3)>=0f&&(d5-d6)>=0f){float w=(d4-d3)/Mathf.Max(1e-12f,(d4-d3)+(d5-d6));bary=new Vector3(0,1-w,w);return b+(c-b)*w;}
float den=1f/Mathf.Max(1e-20f,va+vb+vc);
float v2=vb*den,w2=vc*den;
bary=new Vector3(1-v2-w2,v2,w2);
return a+ab*v2+ac*w2;
}

private string PaintTwin(SkinnedMeshRenderer worn)
{
// Skips the body's own skin and shell objects and anything when the shell options are off.
if(!RaceModel.Shell||!RaceModel.ShellFromBody||worn==null||m_body==null||worn.name=="FEF_Skin"||worn.name=="FEF_Shell")return null;
Material bm=m_body.sharedMaterial,wm=worn.sharedMaterial;
if(bm==null||wm==null)return null;
Texture chest=bm.HasProperty(RaceModel.s_chestTex)?bm.GetTexture(RaceModel.s_chestTex):null;
Texture legs =bm.HasProperty(RaceModel.s_legsTex) ?bm.GetTexture(RaceModel.s_legsTex):null;
// Only the first texture property that holds the body's chest or legs texture decides the result;
// the method returns there.
foreach(int id in wm.GetTexturePropertyNameIDs()){
Texture tex=wm.GetTexture(id);if(tex==null)continue;
if(tex!=chest&&tex!=legs)continue;
float share=0f,total=0f,atRest=0f;
Mesh bm2=worn.sharedMesh;
if(bm2!=null&&bm2.isReadable){
var at=RaceModel.AlphaOf(tex);Vector2[] uvv=bm2.uv;int[] tr2=bm2.triangles;Vector3[] vv2=bm2.vertices;
float past=RaceModel.ShellAlpha;
BoneWeight[] bw2=bm2.boneWeights;
if(uvv!=null&&uvv.Length==vv2.Length)
for(int t=0;t+2<tr2.Length;t+=3){
// The cross product's length is twice the triangle's area, which leaves the ratios unchanged.
float area=Vector3.Cross(vv2[tr2[t+1]]-vv2[tr2[t]],vv2[tr2[t+2]]-vv2[tr2[t]]).magnitude;
total+=area;
// A triangle counts as painted when the alpha at its centroid UV is above ShellAlpha.
if(RaceModel.Alpha(at,(uvv[tr2[t]]+uvv[tr2[t+1]]+uvv[tr2[t+2]])/3f)>past)share+=area;
// A triangle rides one bone when all three corners share the same main bone at weight above 0.9.
if(bw2!=null&&bw2.Length==vv2.Length&&bw2[tr2[t]].weight0>0.9f&&bw2[tr2[t+1]].weight0>0.9f&&bw2[tr2[t+2]].weight0>0.9f&&bw2[tr2[t]].boneIndex0==bw2[tr2[t+1]].boneIndex0&&bw2[tr2[t]].boneIndex0==bw2[tr2[t+2]].boneIndex0)atRest+=area;
}
}
// An unreadable mesh gives frac 1 and restFrac 0, so it counts as a twin. Example: 60 % painted
// with 10 % on one bone is a twin; 60 % with 30 % is not.
float frac=total>0f?share/total:1f;
float restFrac=total>0f?atRest/total:0f;
// A painted twin reads mostly on paint texels and rides one bone for
// little of its area; both numbers matter.
bool twin=frac>=0.50f&&restFrac<0.20f;
Jotunn.Logger.LogInfo("RaceModel skin shell: worn piece "+worn.name+" shares "+tex.name+"; "+(100f*frac).ToString("0")+" % of its surface is on painted texels, "+(100f*restFrac).ToString("0")+" % rides one bone"+(twin?" (twin of the paint)":" (own armour, drawn)"));
return twin?tex.name:null;}
return null;
}
    }
}
