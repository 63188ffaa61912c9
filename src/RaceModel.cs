/*
 * Finds which head vertices of a skinned character mesh are skin and measures the skull from them,
 * and also decodes raw vertex bytes and caches readable mesh copies. BuildSkinMask samples each
 * head vertex's texture colour and compares it with reference colours taken from neck and hand
 * vertices, using either a two-cluster k-means or a chromaticity and luminance test with optional
 * neighbour voting. MeasureSkull uses the resulting mask, as SkinMaskUse directs, to find the
 * crown, a band below it, and the skull's centre, half width and half depth. FrontAt gives a depth
 * percentile at one height. LastSkinMask keeps a diagnostic string from the last mask attempt.
 */
#pragma warning disable 649
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
namespace FairyRace{
public static partial class RaceModel{
    private static bool[] BuildSkinMask(SkinnedMeshRenderer r, Mesh mesh, string tag){
        Transform[] bones=r.bones; Vector3[] v=mesh.vertices; BoneWeight[] bw=mesh.boneWeights; Vector2[] uv=mesh.uv;
        var mats=r.sharedMaterials;
        // Every vertex needs a bone weight and a UV. Otherwise the reason is recorded and null is
        // returned, so no mask is built.
        if(bw.Length!=v.Length || uv.Length!=v.Length){ LastSkinMask=tag+" skin mask: no weights/uv"; return null; }
        var head=new HashSet<int>(); var nh=new HashSet<int>();
        for(int i=0;i<bones.Length;i++){ if(bones[i]==null) continue;
            // head holds the bones under the head. nh holds neck and hand bones outside the head,
            // whose vertices give the reference skin colours.
            if(UnderHead(bones[i])) head.Add(i); else if(bones[i].name.Contains("Neck") || bones[i].name.Contains("Hand")) nh.Add(i); }
        var vsub=new int[v.Length];
        // Maps each vertex to the submesh whose triangles use it. A vertex shared by several
        // submeshes keeps the last one, and a vertex used by no triangle stays at 0.
        for(int s=0;s<mesh.subMeshCount;s++) foreach(int id in mesh.GetTriangles(s)) vsub[id]=s;
        var texCache=new Dictionary<Texture,Color32[]>(); var texW=new Dictionary<Texture,int>(); var texH=new Dictionary<Texture,int>();
        // Samples the main texture of the vertex's submesh material at its wrapped UV, reading
        // each texture once into the cache. For example, uv.x 1.25 on a 512-wide texture gives
        // fraction 0.25 and column 128. It returns null when there is no material or texture, or
        // when reading fails.
        Func<int,Vector3?> rgb=(i)=>{
            int s=vsub[i]; var t=(s<mats.Length && mats[s]!=null)?mats[s].mainTexture:null; if(t==null) return null;
            if(!texCache.TryGetValue(t,out var px)){ px=ReadTex(t,out int tw,out int th); texCache[t]=px; texW[t]=tw; texH[t]=th; }
            if(px==null) return null;
            int tw2=texW[t],th2=texH[t];
            int x=Mathf.Clamp((int)((uv[i].x-Mathf.Floor(uv[i].x))*tw2),0,tw2-1);
            int y=Mathf.Clamp((int)((uv[i].y-Mathf.Floor(uv[i].y))*th2),0,th2-1);
            Color32 p=px[y*tw2+x]; return new Vector3(p.r,p.g,p.b); };
        var cols=new List<Vector3>(); var w=new List<int>(); var refCols=new List<Vector3>(); var refAny=new List<Vector3>();
        int nHead=0; var heads=new Dictionary<string,int>();
        for(int i=0;i<v.Length;i++){
            bool isHead=head.Contains(bw[i].boneIndex0);
            // Only the dominant bone (index 0) decides membership. A reference vertex also needs
            // more than 60% of its weight on that bone.
            bool isRef=!isHead && nh.Contains(bw[i].boneIndex0) && bw[i].weight0>0.6f;
            if(!isHead && !isRef) continue;
            // nHead counts head vertices even when no colour can be read; heads tallies them per
            // bone name for the log.
            if(isHead){ nHead++; string bn=bones[bw[i].boneIndex0].name; heads.TryGetValue(bn,out int c); heads[bn]=c+1; }
            var rc=rgb(i); if(rc==null) continue;
            if(isHead){ w.Add(i); cols.Add(rc.Value); }
            else if(bones[bw[i].boneIndex0].name.Contains("Hand")) refCols.Add(rc.Value);
            else refAny.Add(rc.Value);
        }
        // Neck colours are added only when fewer than 20 hand colours were found.
        if(refCols.Count<20) refCols.AddRange(refAny);
        // Lists the six head bones with the most vertices as name:count.
        string headBones=string.Join(",",System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(heads,kv=>kv.Value),6),kv=>kv.Key+":"+kv.Value)));
        if(cols.Count<100 || refCols.Count<20){ LastSkinMask=tag+" skin mask: head colours "+cols.Count+" ref colours "+refCols.Count+" too few"; return null; }
        var pick=new bool[v.Length]; int picked=0; string m="";
        if(SkinAlgo==0){
            // two-cluster 2-means (Lloyd) in RGB: head colours cluster into skin and hair; take the nearer-to-reference cluster as skin
            Vector3 c0=Vector3.zero; foreach(var c in cols) c0+=c; c0/=cols.Count;
            // Farthest-point start: A is the colour farthest from the mean, and B is the colour
            // farthest from A.
            Vector3 A=cols[0]; float bd=-1; foreach(var c in cols){ float dd=(c-c0).sqrMagnitude; if(dd>bd){bd=dd;A=c;} }
            Vector3 B=cols[0]; bd=-1; foreach(var c in cols){ float dd=(c-A).sqrMagnitude; if(dd>bd){bd=dd;B=c;} }
            var assign=new int[cols.Count];
            for(int iter=0;iter<12;iter++){ Vector3 sa=Vector3.zero,sb=Vector3.zero; int ca=0,cb=0;
                // Ties go to B, which is cluster 0.
                for(int i=0;i<cols.Count;i++){ bool a=(cols[i]-B).sqrMagnitude<=(cols[i]-A).sqrMagnitude; assign[i]=a?0:1; if(a){sa+=cols[i];ca++;} else{sb+=cols[i];cb++;} }
                // A cluster that ends up empty keeps its previous centre.
                if(ca>0) B=sa/ca; if(cb>0) A=sb/cb; }
            Vector3 ref0=Vector3.zero; foreach(var c in refCols) ref0+=c; ref0/=refCols.Count;
            // The skin cluster is the one whose centre is nearer the mean reference colour; a tie
            // picks B.
            int skinC=(ref0-B).sqrMagnitude<=(ref0-A).sqrMagnitude?0:1;
            for(int i=0;i<cols.Count;i++) if(assign[i]==skinC){ pick[w[i]]=true; picked++; }
            m="kmeans centres "+B.ToString("F0")+"/"+A.ToString("F0")+" ref "+ref0.ToString("F0");
        } else {
            // chromaticity: normalize by luminance so shadow shade does not leave the skin locus; drop the brown hair end of the
            // colours by relative luminance; order-independent, so an eye or shadow under the helmet cannot pull anything in
            var medL=new List<float>(); foreach(var c in refCols){ Chroma(c,out float lr); medL.Add(lr); } medL.Sort(); float L0=Pct(medL,0.5f);
            // Reference colours darker than 60% of L0 are dropped, unless fewer than 20 would
            // remain.
            var refB=refCols.Where(c=>{ Chroma(c,out float lr2); return lr2>=0.6f*L0; }).ToList(); if(refB.Count<20) refB=refCols;
            var rus=new List<float>(); var rvs=new List<float>(); var rls=new List<float>();
            foreach(var c in refB){ Vector2 ch=Chroma(c,out float lr3); rus.Add(ch.x); rvs.Add(ch.y); rls.Add(lr3); }
            rus.Sort();rvs.Sort();rls.Sort();
            // The u and v medians are taken separately, not as one joint median.
            Vector2 cref=new Vector2(Pct(rus,0.5f),Pct(rvs,0.5f)); float Lref=Pct(rls,0.5f);
            var ds=new List<float>(); foreach(var c in refB){ Chroma(c,out float lr3); ds.Add((Chroma(c,out _)-cref).magnitude); } ds.Sort();
            // spread is the 70th-percentile reference distance from cref, with SkinChromaFloor as
            // its minimum; head colours farther than SkinChromaK times spread are rejected.
            float spread=Mathf.Max(Pct(ds,0.7f),SkinChromaFloor);
            float chromaLim=SkinChromaK*spread;
            bool[] inHead=new bool[v.Length]; bool[] isHead2=new bool[v.Length];
            var dAll=new List<float>(); var rAll=new List<float>();
            // Every head vertex starts as skin, including those without a colour. Only coloured
            // vertices (those in w) can be rejected below, so uncoloured ones change only by
            // voting.
            for(int i=0;i<v.Length;i++) if(head.Contains(bw[i].boneIndex0)){ isHead2[i]=true; inHead[i]=true; }
            // Luminance is taken relative to the reference median. The max with 1 avoids dividing
            // by zero on a black reference.
            for(int i=0;i<w.Count;i++){ Chroma(cols[i],out float lr3); Vector2 ch=Chroma(cols[i],out _); float d=(ch-cref).magnitude; float lr=lr3/Mathf.Max(Lref,1f);
                dAll.Add(d/spread); rAll.Add(lr); if(d>chromaLim || lr<SkinLumLo || lr>SkinLumHi) inHead[w[i]]=false; }
            if(SkinVotePasses>0){
                var adj=new List<int>[v.Length];
                for(int s=0;s<mesh.subMeshCount;s++){ int[] tri=mesh.GetTriangles(s);
                    for(int t2=0;t2+2<tri.Length;t2+=3) for(int e=0;e<3;e++){ int a=tri[t2+e],b=tri[t2+(e+1)%3];
                        // Links only head-to-head edges. An edge shared by two triangles is added
                        // twice, so it counts twice in the vote.
                        if(isHead2[a] && isHead2[b]){ (adj[a]??(adj[a]=new List<int>())).Add(b); (adj[b]??(adj[b]=new List<int>())).Add(a); } } }
                // Each pass reads the previous state and writes a copy, so the update order does
                // not matter. A vertex with equal skin and non-skin neighbours keeps its current
                // state.
                for(int p=0;p<SkinVotePasses;p++){ var next=(bool[])inHead.Clone();
                    for(int i=0;i<v.Length;i++){ if(adj[i]==null) continue; int skinN=0; foreach(int j in adj[i]) if(inHead[j]) skinN++; int hairN=adj[i].Count-skinN;
                        if(skinN>hairN) next[i]=true; else if(hairN>skinN) next[i]=false; } inHead=next; }
            }
            for(int i=0;i<v.Length;i++) if(isHead2[i] && inHead[i]){ pick[i]=true; picked++; }
            dAll.Sort();rAll.Sort();
            m="chroma ref u/v "+cref.x.ToString("0.000")+"/"+cref.y.ToString("0.000")+" L "+Lref.ToString("0")+" spread "+spread.ToString("0.000")
             +" head d/spread p50/p90/p99 "+Pct(dAll,0.5f).ToString("0.0")+"/"+Pct(dAll,0.9f).ToString("0.0")+"/"+Pct(dAll,0.99f).ToString("0.0")
             +" lumratio p5/p50/p95 "+Pct(rAll,0.05f).ToString("0.00")+"/"+Pct(rAll,0.5f).ToString("0.00")+"/"+Pct(rAll,0.95f).ToString("0.00");
        }
        LastSkinMask=tag+" skin mask: algo "+SkinAlgo+" headverts "+nHead+" coloured "+cols.Count+" skin "+picked+" ("+(100f*picked/Mathf.Max(1,nHead)).ToString("0")+"%) ref n"+refCols.Count+" bones ["+headBones+"] "+m;
        // Fewer than 60 skin vertices yields null, so callers fall back to having no mask.
        return picked<60?null:pick;
    }
    /// <summary>
    /// Returns the SkullFrontPct percentile of depth among head vertices, in visual space, that lie
    /// within halfWin of height y. It returns NaN if the mesh is unreadable, the weights do not
    /// match the vertices, or fewer than 8 vertices qualify.
    /// </summary>
    public static float FrontAt(Mesh mesh, Transform[] bones, Matrix4x4 meshToVisual, float y, float halfWin){
        if(mesh==null || bones==null || !mesh.isReadable) return float.NaN;
        var head=new HashSet<int>();
        for(int i=0;i<bones.Length;i++){ if(bones[i]==null) continue; if(UnderHead(bones[i])) head.Add(i); }
        Vector3[] v=mesh.vertices; BoneWeight[] bw=mesh.boneWeights; if(bw.Length!=v.Length) return float.NaN;
        var zs=new List<float>();
        for(int i=0;i<v.Length;i++){ if(!head.Contains(bw[i].boneIndex0)) continue; Vector3 p=meshToVisual.MultiplyPoint3x4(v[i]); if(Mathf.Abs(p.y-y)<=halfWin) zs.Add(p.z); }
        if(zs.Count<8) return float.NaN;
        zs.Sort(); return Pct(zs,SkullFrontPct);
    }
    public static SkullStat MeasureSkull(Mesh mesh,Transform[] bones,Matrix4x4 meshToVisual,bool[] skinMask=null){
        SkullStat res=default(SkullStat);
        if(mesh==null || bones==null || !mesh.isReadable) return res;
        var head=new HashSet<int>();
        for(int i=0;i<bones.Length;i++){ if(bones[i]==null) continue; if(UnderHead(bones[i])) head.Add(i); }
        if(head.Count==0) return res;
        Vector3[] v=mesh.vertices; BoneWeight[] bw=mesh.boneWeights; if(bw.Length!=v.Length) return res;
        var poss=new List<Vector3>(); var posAll=new List<Vector3>();
        // posAll holds the skin vertices, or all head vertices when there is no mask. poss drops
        // non-skin vertices only when SkinMaskUse is 2 or more.
        for(int i=0;i<v.Length;i++){ if(!head.Contains(bw[i].boneIndex0)) continue; Vector3 p=meshToVisual.MultiplyPoint3x4(v[i]); if(skinMask==null || skinMask[i]) posAll.Add(p); if(skinMask!=null && SkinMaskUse>=2 && !skinMask[i]) continue; poss.Add(p); }
        int n=poss.Count; if(n<100) return res;
        var ys=poss.Select(p=>p.y).ToList(); ys.Sort();
        // Using the 3rd percentile as the bottom ignores a few stray low vertices. With
        // SkinMaskUse 1 the bottom is taken from skin vertices only.
        float top=ys[ys.Count-1], yLo=Pct(ys,0.03f);
        if(skinMask!=null && SkinMaskUse==1 && posAll.Count>=100){ var ys2=posAll.Select(p=>p.y).ToList(); ys2.Sort(); yLo=Pct(ys2,0.03f); }
        if(top-yLo<0.001f) return res;
        var top35=poss.Where(p=>p.y>yLo+0.35f*(top-yLo)).ToList();
        if(top35.Count<50) return res;
        var txs=top35.Select(p=>p.x).ToList(); txs.Sort(); float xm=Pct(txs,0.5f);
        // xm is the median x of the upper 65% of the height range, and hw0 is the 60th percentile
        // of distance from it.
        var off=top35.Select(p=>Mathf.Abs(p.x-xm)).ToList(); off.Sort(); float hw0=Pct(off,0.6f);
        // Keeps the heights of a central strip SkullStrip times hw0 wide on each side.
        var body=poss.Where(p=>Mathf.Abs(p.x-xm)<SkullStrip*hw0).Select(p=>p.y).ToList();
        if(body.Count<30) return res;
        body.Sort();
        // The crown is the first window, scanning down from the top, in which win consecutive
        // sorted heights span less than 6% of the height. For example, 400 heights give win 10,
        // and a range of 0.3 gives a limit of 0.018, so sparse top outliers are skipped.
        int win=Mathf.Max(6,body.Count/40); float bestR=body[body.Count-1]; float crown=bestR;
        for(int i=body.Count-1;i-win+1>=0;i--){ if(body[i]-body[i-win+1] < 0.06f*(top-yLo)){ crown=body[i]; break; } }
        float Hs=crown-yLo;
        if(Hs<0.001f) return res;
        // The measuring band lies between SkullBandHi and SkullBandLo fractions of the skull
        // height below the crown.
        var band=poss.Where(p=>p.y<=crown-SkullBandLo*Hs && p.y>=crown-SkullBandHi*Hs).ToList();
        if(band.Count<40) return res;
        var xs=band.Select(p=>p.x).ToList(); xs.Sort(); float cx=Pct(xs,0.5f);
        var dx=band.Select(p=>Mathf.Abs(p.x-cx)).ToList(); dx.Sort();
        var zs=band.Select(p=>p.z).ToList(); zs.Sort();
        float zLo=Pct(zs,SkullDLo), zHi=Pct(zs,SkullDHi);
        // Depth uses percentile bounds on z with the centre at their midpoint; half width is a
        // percentile of distance from the median x.
        res.Cx=cx; res.Cz=0.5f*(zLo+zHi); res.HalfD=0.5f*(zHi-zLo); res.HalfW=Pct(dx,SkullWPct);
        res.CrownY=crown; res.Hs=Hs; res.YLo=yLo; res.N=n; res.Band=band.Count;
        // Ok is set only when both half extents are positive; callers should check it, because
        // failed cases return default values.
        res.Ok= res.HalfW>0.0001f && res.HalfD>0.0001f;
        return res;
    }
    public static bool IsWingPiece(string name){ return name!=null && (name.Contains("WingSet") || name.EndsWith("_Wings",StringComparison.Ordinal) || name.EndsWith("_WingsFold",StringComparison.Ordinal)); }
    /// <summary>
    /// The override table is checked first, then the defaults; an unknown or null prefab gets a
    /// zero pair.
    /// </summary>
    public static KeyValuePair<Vector3,Vector3> HoldOffsetLeftFor(string prefab){ if(prefab==null) return new KeyValuePair<Vector3,Vector3>(Vector3.zero,Vector3.zero); KeyValuePair<Vector3,Vector3> s; if(HoldOverrideLeft.TryGetValue(prefab,out s)) return s; return HoldOffsetsLeft.TryGetValue(prefab,out s)?s:new KeyValuePair<Vector3,Vector3>(Vector3.zero,Vector3.zero); }
    public static Vector3 HoldOffsetFor(string prefab){ if(prefab==null) return Vector3.zero; Vector3 o; if(HoldOverride.TryGetValue(prefab,out o)) return o; return HoldOffsets.TryGetValue(prefab,out o)?o:Vector3.zero; }
    internal static bool PaintGrowBone(string n){ return n=="Spine1"||n=="Spine2"||n=="LeftShoulder"||n=="RightShoulder"; }
    private static float HalfToFloat(ushort h){
        // Splits the IEEE half into sign, a 5-bit exponent with bias 15, and a 10-bit mantissa.
        // For example, 0x3C00 gives exponent 15 and mantissa 0, so 1.0.
        int s=(h>>15)&1, e=(h>>10)&31, m=h&1023; float v;
        // Subnormal: mantissa times 2^-24.
        if(e==0) v=m*(1f/1024f)*(1f/16384f);
        else if(e==31) v=m==0?float.PositiveInfinity:float.NaN;
        else v=(1f+m/1024f)*Mathf.Pow(2,e-15);
        return s==1?-v:v;
    }
    private static float[] ReadAttr(byte[] data,int offset,int stride,int count,VertexAttributeFormat fmt,int dim){
        var r=new float[count*dim];
        // Each vertex's attribute starts offset bytes into its stride-sized record.
        for(int i=0;i<count;i++){ int o=i*stride+offset;
            for(int d=0;d<dim;d++){
                float v;
                switch(fmt){
                case VertexAttributeFormat.Float32: v=BitConverter.ToSingle(data,o+4*d); break;
                case VertexAttributeFormat.Float16: v=HalfToFloat(BitConverter.ToUInt16(data,o+2*d)); break;
                case VertexAttributeFormat.UNorm8: v=data[o+d]/255f; break;
                // Clamped because -128/127 would fall below -1.
                case VertexAttributeFormat.SNorm8: v=Mathf.Max((sbyte)data[o+d]/127f,-1f); break;
                case VertexAttributeFormat.UNorm16: v=BitConverter.ToUInt16(data,o+2*d)/65535f; break;
                case VertexAttributeFormat.SNorm16: v=Mathf.Max(BitConverter.ToInt16(data,o+2*d)/32767f,-1f); break;
                // Integer and other formats decode as 0.
                default: v=0; break;
                }
                r[i*dim+d]=v;
            }
        }
        return r;
    }
    private static int FormatBytes(VertexAttributeFormat f){
        switch(f){
        case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
        case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2;
        // Formats not listed count as one byte per component.
        default: return 1;
        }
    }
    private static byte[] ReadBuffer(GraphicsBuffer gb){
        // Blocks until the GPU readback finishes; on error the result is null.
        var req=AsyncGPUReadback.Request(gb); req.WaitForCompletion();
        if(req.hasError) return null;
        return req.GetData<byte>(0).ToArray();
    }
    public static Mesh ReadableSource(float hipsScale,Mesh mesh,string who){
        // The mesh is returned unchanged if it is null or already readable, if the feature is off,
        // or if hipsScale lies inside the inclusive carry band.
        if(mesh==null || mesh.isReadable || !ReadableCarry || (hipsScale>=ReadableCarryBelowHips && hipsScale<=ReadableCarryAboveHips)) return mesh;
        int key=mesh.GetInstanceID();
        // The cache is keyed by instance ID, and null entries are ignored.
        if(ReadableCache.TryGetValue(key,out var hit) && hit!=null){ ReadableCacheHits++; return hit; }
        Mesh copy=ReadableCopyOf(mesh);
        Jotunn.Logger.LogInfo("RaceModel readable copy of "+who+" ("+mesh.name+", body hips x"+hipsScale.ToString("0.00")+"): "+LastReadable+" [cache: "+ReadableCache.Count+" meshes, "+ReadableCacheHits+" reuses so far, each would have been one more readback and log line]");
        // A failed copy is not cached, so the next call tries again and logs again.
        if(copy==null) return mesh;
        ReadableCache[key]=copy;
        return copy;
    }
}
}
#pragma warning restore 649
