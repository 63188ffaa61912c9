/*
 * Builds small 3D models of potion ingredients and one onyx dog figurine from primitives on the
 * given GearMesh: ellipsoids, balls, tubes, tori, boxes, gems and swept paths. The id string
 * selects a case through a switch. Each case creates its GearMat materials, emits its geometry and
 * returns true; any other id adds nothing and returns false. Several cases first build a
 * centre-line point list, then index into it to place rings, spikes and tips, so point counts and
 * the indices that read them must change together.
 */
using System; using System.Collections.Generic; using UnityEngine; namespace FairyRace {
 public static partial class FefPotionModels {
  /// <summary>
  /// Returns whether id matched a model here; false leaves the mesh untouched.
  /// </summary>
  static bool PotionExtra3(GearMesh m,string id,Color c){
   switch(id){
    // Eight whiskers fan out: t runs from -1 for i=0 to 1 for i=7, so bow sweeps from -.05 to .05
    // and the outer whiskers get a smaller arc height amp. Each whisker is ten points at u=j/9. It
    // is drawn tapering from .0019 to .0004, and its first three points are overdrawn thicker as
    // the tied root.
    case "RatWhisker":{GearMat dm=new GearMat(new Color(.42f,.34f,.30f),0,.3f),wh=new GearMat(new Color(.9f,.86f,.78f),0,.5f,WandGripTop),twN=new GearMat(new Color(.3f,.26f,.24f),0,.4f);m.Ellipsoid(V(-.052f,.008f,0),V(StrapThickF78,0,0),V(0,.008f,0),V(0,0,StrapThickF78),dm,10);for(int i=0;i<8;i++){float t=(i-3.5f)/3.5f,baseX=.1f+StrapThickF78*(i%3),bow=t*.05f,amp=.032f-Mathf.Abs(t)*StrapThickF78;var pts=new List<Vector3>();for(int j=0;j<=9;j++){float u=j/9f;pts.Add(V(-.05f+baseX*u,.008f+amp*Mathf.Sin(u*Mathf.PI*.85f)*(1-.1f*u)+.002f*(1-u),bow*u*u*1.4f+t*.004f*(1-u)));}m.Path(pts,u=>Mathf.Lerp(.0019f,.0004f,u),wh,5,true);m.Path(pts.GetRange(0,3),u=>.0021f,twN,5);}
     // Two twine rings around the x axis bind the whisker roots, the second slightly wider and
     // further along.
     m.Torus(V(-.044f,.008f,0),Vector3.right,.0085f,.0016f,Twine,14);m.Torus(V(-.039f,.008f,0),Vector3.right,.0095f,.0016f,Twine,14);return true;}
    // The tongue coils as a flat spiral of 25 points at height .0105. The angle runs from .25 to
    // 4.85 radians, and the radius shrinks from .056 toward StrapThickF78.
    case "FrogTongue":{GearMat tg=new GearMat(new Color(.88f,.36f,.46f),0,.7f,WandGripTop),pink=GearMat.Shine(new Color(.98f,.62f,.68f),.25f),dk=new GearMat(new Color(.5f,.1f,.14f),0,.4f);var pts=new List<Vector3>();for(int i=0;i<=24;i++){float u=i/24f;float ang=.25f+u*4.6f;float rr=Mathf.Lerp(.056f,StrapThickF78,u);pts.Add(V(Mathf.Cos(ang)*rr,.0105f,Mathf.Sin(ang)*rr));}
      // Thickness has three pieces split at WandGripTop and .75. Mathf.Lerp clamps its fraction,
      // so each piece holds its end value past its own range, and the last piece swells back to
      // .0108 toward the tip.
      m.Path(pts,u=>u<WandGripTop?.0125f:u<.75f?Mathf.Lerp(.0115f,.0075f,(u-WandGripTop)/.63f):Mathf.Lerp(.0075f,.0108f,(u-.75f)/.25f),tg,10,true,.72f);m.Ellipsoid(pts[0]+V(0,0,0),V(.0035f,0,0),V(0,.0095f,0),V(0,0,StrapThickF78),dk,8);
      // The tip pad sits on pts[24], the last spiral point. Six bumps ride on pts[8] through
      // pts[18] in steps of two, lifted .0058 above the centre line.
      var tc=pts[24];m.Ellipsoid(tc,V(.0105f,0,0),V(0,.0072f,0),V(0,0,.0105f),pink,10);for(int i=0;i<6;i++){var bp=pts[8+i*2];m.Ball(bp+V(0,.0058f,0),.0024f,pink,6);}
      // A thin darker ridge runs over the top through three spiral points spaced seven apart.
      m.Path(new[]{pts[3]+V(0,.008f,0),pts[10]+V(0,.0078f,0),pts[17]+V(0,.0058f,0)},u=>.0013f,new GearMat(new Color(.72f,.2f,.3f),0,.5f),5);return true;}
    // The profile's x values widen to .018 and its y values climb to .116; Bottle receives it with
    // the liquid material.
    case "EssenceOfAir":{var prof=new List<Vector2>{new Vector2(.001f,0),new Vector2(StrapThickF78,.001f),new Vector2(.018f,.008f),new Vector2(.018f,.082f),new Vector2(.014f,.094f),new Vector2(.0115f,.099f),new Vector2(.0115f,.108f),new Vector2(.0145f,.111f),new Vector2(.0145f,.115f),new Vector2(.0105f,.116f)};Bottle(m,prof,RingR,Liquid(new Color(.55f,.8f,1),.3f),18,1);
      // Two wisps spiral up inside the bottle over 2.5 turns (u*5π). w*π starts the second wisp
      // half a turn behind, so they interleave. The radius narrows from .011 to .0035 and the
      // thickness from .0024 to .0003.
      GearMat wM=GearMat.Shine(new Color(.85f,.97f,1),1.1f),wD=GearMat.Shine(new Color(.55f,.8f,1),.9f);for(int w=0;w<2;w++){var pts=new List<Vector3>();for(int i=0;i<=28;i++){float u=i/28f,ang=u*Mathf.PI*5f+w*Mathf.PI,rr=Mathf.Lerp(.011f,.0035f,u);pts.Add(V(Mathf.Cos(ang)*rr,.006f+u*.082f,Mathf.Sin(ang)*rr));}m.Path(pts,u=>.0024f-.0021f*u,w==0?wM:wD,6,true);}
      // Cork and silver cap stack above the neck ring at .085.
      m.Ball(V(0,.01f,0),.007f,wD,8);m.Torus(V(0,.085f,0),Vector3.up,.0145f,.0012f,Silver,20,4);m.Tube(V(0,.103f,0),V(0,.126f,0),.0105f,.0115f,Cork);m.Tube(V(0,WandGripTop,0),V(0,.129f,0),.0128f,.0128f,Silver);return true;}
    case "StirgeProboscis":{GearMat sk=new GearMat(new Color(.62f,WandGripTop,.14f),0,.65f,.15f),pk=new GearMat(new Color(.35f,.06f,.10f),0,.5f),bl=new GearMat(new Color(.34f,.2f,.14f),.1f,.45f),frc=new GearMat(new Color(.78f,.62f,.5f),.1f,.55f);
      m.Ellipsoid(V(-.030f,.026f,0),V(RingY,0,0),V(0,.026f,0),V(0,0,.026f),sk,14);m.Ellipsoid(V(-.040f,.040f,StrapThickF78),V(StrapThickF78,0,0),V(0,.010f,0),V(0,0,StrapThickF78),GearMat.Shine(new Color(.9f,.3f,.3f),.3f),8);
      // Four legs at angles .4, 2.0, 3.6 and 5.2 radians, each a three-point path from body side
      // to foot.
      for(int i=0;i<4;i++){float a=i*1.6f+.4f;m.Path(new[]{V(-.012f,RingY+Mathf.Sin(a)*.014f,Mathf.Cos(a)*.022f),V(-.030f,.040f+Mathf.Sin(a)*.014f,Mathf.Cos(a)*.024f),V(-.052f,RingY+Mathf.Sin(a)*StrapThickF78,Mathf.Cos(a)*.015f)},u=>.0016f,pk,4);}
      // The proboscis is 13 points pushed out along x by .115. It drops by RingR*u², so the droop
      // grows toward the tip, and a small sine ripple is added.
      m.Tube(V(0,.026f,0),V(.018f,.026f,0),.014f,.0085f,bl,10);var tip=new List<Vector3>();for(int i=0;i<=12;i++){float u=i/12f;tip.Add(V(StrapThickF78+.115f*u,.026f-RingR*u*u+.004f*Mathf.Sin(u*3),0));}
      // Pow(u,.7) makes the taper thin fastest near the base. Each ring's axis is the difference
      // of its neighbouring points, so it lies across the local direction.
      m.Path(tip,u=>Mathf.Lerp(.0055f,.0008f,Mathf.Pow(u,.7f)),frc,8);m.Torus(tip[1],tip[2]-tip[0],.0065f,.0013f,bl,12);m.Torus(tip[4],tip[5]-tip[3],.0042f,.0011f,bl,10);
      // s mirrors the pair of rear appendages across z.
      foreach(float s in new[]{-1f,1f}){m.Path(new[]{V(-.05f,RingY,s*StrapThickF78),V(-.062f,.034f,s*.022f),V(-.066f,.024f,s*RingY)},u=>Mathf.Lerp(.004f,.0012f,u),bl,6);}
      return true;}
    case "WyvernStinger":{GearMat bk=new GearMat(new Color(.34f,.22f,.15f),0,.4f),bn=new GearMat(new Color(.16f,.11f,.09f),.3f,.6f),poisonM=GearMat.Shine(new Color(.55f,.95f,.2f),.9f),bone=new GearMat(new Color(.8f,.7f,.52f),.1f,.5f);
      m.Ellipsoid(V(-.05f,.022f,0),V(.026f,0,0),V(0,.022f,0),V(0,0,.022f),bk,12);
      // Six knobs step 1.05 radians, just short of a full circle, around the body's front at z
      // .016.
      for(int i=0;i<6;i++){float th=i*1.05f;m.Ball(V(-.05f+Mathf.Cos(th)*.014f,.022f+Mathf.Sin(th)*.014f,.016f),.0058f,bn,6);}
      // 19 points sweep an arc to 1.9 radians; sin and 1-cos give x reach .082 and y rise .062.
      var stPts=new List<Vector3>();for(int i=0;i<=18;i++){float th=i/18f*1.9f;stPts.Add(V(-.05f+Mathf.Sin(th)*.082f,.022f+(1-Mathf.Cos(th))*.062f,0));}
      m.Path(stPts,u=>Mathf.Lerp(.017f,.0014f,Mathf.Pow(u,.75f)),bn,10);
      // Rings go on points 3, 6, 9, 12 and 15. Their radius repeats the path's thickness formula
      // at k/18, times 1.08, so each band sits just outside the surface. k+1 stays within index
      // 18.
      for(int i=0;i<5;i++){int k=3+i*3;m.Torus(stPts[k],stPts[k+1]-stPts[k-1],Mathf.Lerp(.017f,.0014f,Mathf.Pow(k/18f,.75f))*1.08f,.0016f,bk,14);}
      // Spike pairs at points 12, 14 and 16 point back along the reversed tangent t, mirrored on
      // +z and -z. Points 16 to 18 get a bone tip, and a poison drop hangs below the last point.
      for(int i=0;i<3;i++){int k=12+i*2;var sp=stPts[k];var t=-(stPts[k+1]-stPts[k-1]).normalized+V(0,0,0);t=t.normalized;float rr=Mathf.Lerp(.017f,.0014f,Mathf.Pow(k/18f,.75f));m.Path(new[]{sp+V(0,0,rr*.6f),sp+V(0,0,rr+StrapThickF78)+t*.006f,sp+V(0,0,rr+RingR)+t*.014f},u=>Mathf.Lerp(.0032f,.0006f,u),bone,5);m.Path(new[]{sp-V(0,0,rr*.6f),sp-V(0,0,rr+StrapThickF78)+t*.006f,sp-V(0,0,rr+RingR)+t*.014f},u=>Mathf.Lerp(.0032f,.0006f,u),bone,5);}m.Path(stPts.GetRange(16,3),u=>Mathf.Lerp(.004f,.0009f,u),bone,6);m.Ball(stPts[18]+V(-.003f,-.006f,0),.0032f,poisonM,7);m.Path(new[]{stPts[18],stPts[18]+V(-.003f,-.004f,0)},u=>.0012f,poisonM,4);return true;}
    case "Ectoplasm":{GearMat em=new GearMat(new Color(.5f,.95f,.78f,.62f),0,.9f,.55f),gl=GearMat.Shine(new Color(.85f,1,.92f),1.1f),glow=new GearMat(new Color(.45f,.9f,.75f,.5f),0,.85f,.45f);
      m.Ellipsoid(V(0,.010f,0),V(.05f,0,0),V(0,.011f,0),V(0,0,.044f),em,14);m.Ellipsoid(V(0,RingY,0),V(.027f,0,0),V(0,.032f,0),V(0,0,.026f),em,14);m.Ellipsoid(V(0,.032f,0),V(.013f,0,0),V(0,.017f,0),V(0,0,StrapThickF78),gl,10);
      // Five tendrils spaced 1.256 radians reach outward from radius RingR to .075. Odd-numbered
      // ones climb an extra RingR. The sine/cosine wobble is scaled by u, so every tendril starts
      // exactly at its base.
      for(int i=0;i<5;i++){float ang=i*1.256f+.3f;var start=V(Mathf.Cos(ang),0,Mathf.Sin(ang));var pts=new List<Vector3>();for(int j=0;j<=10;j++){float u=j/10f,rr=Mathf.Lerp(RingR,.075f,u);pts.Add(V(start.x*rr+Mathf.Sin(u*6+i)*.01f*u,RingR+u*(.025f+RingR*(i%2)),start.z*rr+Mathf.Cos(u*6+i)*.01f*u));}m.Path(pts,u=>Mathf.Lerp(.011f,.0009f,Mathf.Pow(u,.8f)),glow,8);}
      // Three droplets lie on an ellipse, .04 wide in x and .034 in z.
      for(int i=0;i<3;i++){float a=.9f+i*TalismanS_Worn;m.Ball(V(Mathf.Cos(a)*.04f,.007f,Mathf.Sin(a)*.034f),.0065f,em,7);}return true;}
    case "OozeResidue":{GearMat ood=new GearMat(new Color(.42f,.78f,WandGripTop),0,.95f,.3f),oozeDk=new GearMat(new Color(.26f,.5f,.08f),0,.9f,.18f),gl=GearMat.Shine(new Color(.78f,1,.4f),.6f);
      m.Ellipsoid(V(0,.003f,0),V(.07f,0,0),V(0,.0045f,0),V(0,0,.055f),oozeDk,18);
      m.Ellipsoid(V(StrapThickF78,.005f,-.006f),V(.056f,0,0),V(0,.0055f,0),V(0,0,.042f),ood,18);m.Ellipsoid(V(-.02f,.005f,.026f),V(RingY,0,0),V(0,.005f,0),V(0,0,.022f),ood,12);m.Ellipsoid(V(-.010f,.018f,0),V(.024f,0,0),V(0,RingR,0),V(0,0,.022f),ood,14);
      // Three drips at angles .5, 2.5 and 4.5 run outward from radius .018 to .04 and down to
      // height .008, each ending in a bead at cEnd.
      for(int i=0;i<3;i++){float ang=.5f+i*2f;var a=V(-.01f+Mathf.Cos(ang)*.018f,.026f,Mathf.Sin(ang)*.018f);var b=V(-.01f+Mathf.Cos(ang)*.032f,StrapThickF78,Mathf.Sin(ang)*.032f);var cEnd=V(-.01f+Mathf.Cos(ang)*.04f,.008f,Mathf.Sin(ang)*.04f);m.Path(new[]{a,b,cEnd},u=>Mathf.Lerp(.0045f,.0028f,u),ood,6);m.Ball(cEnd,.0045f,ood,7);}
      m.Ball(V(RingY,.009f,-.012f),.005f,gl,7);m.Ball(V(.042f,.008f,.006f),.0035f,gl,6);m.Ball(V(-.004f,.034f,.006f),.004f,gl,6);return true;}
    case "OrcTusk":{GearMat toN=new GearMat(new Color(.9f,.84f,.62f),0,.45f),toD=new GearMat(new Color(.72f,.62f,.4f),0,.4f),gmOrcDk=new GearMat(new Color(.46f,.2f,.18f),0,.3f),rw=new GearMat(new Color(.6f,.55f,.45f),0,.2f);
      // Seven root chunks ring the gum; the radius term .0014*(i%3) cycles their sizes through
      // .0062, .0076 and .0090.
      m.Ellipsoid(V(-.052f,RingR,0),V(.022f,0,0),V(0,RingR,0),V(0,0,.022f),gmOrcDk,12);for(int i=0;i<7;i++){float a=i*.9f;m.Ball(V(-.052f+Mathf.Cos(a)*RingR,RingR+Mathf.Sin(a)*.017f,Mathf.Sin(a*2)*StrapThickF78),.0062f+.0014f*(i%3),rw,5);}
      // 21 points trace the tusk arc up to 1.6 radians.
      var pts=new List<Vector3>();for(int i=0;i<=20;i++){float a=i/20f*1.6f;pts.Add(V(-.052f+Mathf.Sin(a)*WandGripTop,RingR+(1-Mathf.Cos(a))*.07f,0));}
      // th is shared with the rings, so each band's radius equals the tusk thickness at k/20,
      // times 1.05.
      Func<float,float> th=u=>Mathf.Lerp(.0175f,.0016f,Mathf.Pow(u,.85f));m.Path(pts,th,toN,12);for(int i=0;i<5;i++){int k=3+i*3;m.Torus(pts[k],pts[k+1]-pts[k-1],th(k/20f)*1.05f,.0014f,toD,16);}
      m.Path(new[]{pts[4]+V(0,StrapThickF78,StrapThickF78),pts[9]+V(0,.01f,.01f),pts[14]+V(0,.006f,.006f)},u=>.0016f,toD,4);m.Ball(pts[20]+V(.0008f,0,0),.0022f,toD,6);return true;}
    case "VenomGland":{GearMat gr=new GearMat(new Color(.42f,.78f,.16f),0,.75f,.28f),gl=new GearMat(new Color(.58f,.9f,.24f),0,.75f,.35f),brn=new GearMat(new Color(.55f,.32f,.3f),0,.35f),ste=new GearMat(new Color(.2f,.4f,.08f),0,.5f),fatN=new GearMat(new Color(.92f,.88f,.76f),0,.55f),tipM=GearMat.Shine(new Color(.7f,1,.2f),1);
      m.Ellipsoid(V(-.010f,.006f,0),V(.05f,0,0),V(0,.0075f,0),V(0,0,.034f),brn,14);m.Ellipsoid(V(-.022f,.026f,0),V(RingY,0,0),V(0,.026f,0),V(0,0,.026f),gr,14);m.Ellipsoid(V(.002f,.022f,StrapThickF78),V(.016f,0,0),V(0,.016f,0),V(0,0,.014f),gl,10);m.Ellipsoid(V(-.030f,.036f,-.008f),V(StrapThickF78,0,0),V(0,StrapThickF78,0),V(0,0,.010f),GearMat.Shine(new Color(.8f,1,.5f),.5f),8);
      for(int i=0;i<4;i++){float ang=.6f+i*1.4f;m.Path(new[]{V(-.022f+Mathf.Cos(ang)*.014f,.048f,Mathf.Sin(ang)*StrapThickF78),V(-.022f+Mathf.Cos(ang)*.028f,.032f,Mathf.Sin(ang)*.026f),V(-.022f+Mathf.Cos(ang)*RingY,.014f,Mathf.Sin(ang)*.026f)},u=>.0014f,ste,4);}
      // The flesh path fl ends at .062, and the pale extension et starts at .058 so the two
      // overlap. A ring marks the joint at fl[3], and a glowing drop sits just off the last et
      // point.
      var fl=new List<Vector3>{V(.01f,.026f,.004f),V(RingY,RingY,.006f),V(.05f,.024f,.002f),V(.062f,.014f,0)};m.Path(fl,u=>Mathf.Lerp(.0075f,.0055f,u),gl,8);var et=new List<Vector3>{V(.058f,.016f,0),V(.072f,.010f,0),V(.082f,.0045f,0),V(.087f,.0015f,0)};m.Path(et,u=>Mathf.Lerp(.0058f,.0009f,u),fatN,8);m.Torus(fl[3],V(1,-.5f,0),.0065f,.0013f,brn,12);m.Ball(et[3]+V(.0004f,.0006f,.0016f),.0026f,tipM,6);return true;}
    case "FigurineOnyxDog":{GearMat bk=new GearMat(new Color(.07f,.07f,.1f),.35f,.93f,.06f),gr=new GearMat(new Color(.36f,.33f,.3f),.05f,.45f),gd=GearMat.Metal_(GearMat.Gold,.8f),em=GearMat.Gem(new Color(1,.65f,.1f),.9f);
      // A grey base box is topped by a slightly larger, thin gold plate. The body and chest
      // ellipsoids rest above it.
      m.Box(V(0,.006f,-.012f),V(.084f,StrapThickF78,.092f),gr);m.Box(V(0,.0105f,-.012f),V(.088f,.0022f,.096f),gd);m.Ellipsoid(V(0,RingY,-.014f),V(.021f,0,0),V(0,.022f,0),V(0,0,.026f),bk,16);m.Ellipsoid(V(0,.05f,.004f),V(.016f,0,0),V(0,.028f,0),V(0,0,.015f),bk,14);
      // Per side s: haunch, front leg tube, paw, ear and a gem eye facing forward.
      foreach(float s in new[]{-1f,1f}){m.Ellipsoid(V(s*.016f,.026f,-.018f),V(.008f,0,0),V(0,.016f,0),V(0,0,.022f),bk,10);m.Tube(V(s*.008f,.048f,StrapThickF78),V(s*.008f,.0135f,RingR),.0052f,.0042f,bk,8);m.Ellipsoid(V(s*.008f,.0155f,.025f),V(.0055f,0,0),V(0,.0045f,0),V(0,0,.0085f),bk,8);m.Ellipsoid(V(s*.0095f,.095f,.002f),V(.0032f,0,0),V(0,.011f,0),V(0,0,.0055f),bk,8);m.Gem(V(s*.0052f,.082f,.022f),Vector3.forward,.0027f,em);}
      m.Ellipsoid(V(0,.077f,.008f),V(.0125f,0,0),V(0,.013f,0),V(0,0,.0145f),bk,14);m.Ellipsoid(V(0,.07f,.026f),V(.0072f,0,0),V(0,.0062f,0),V(0,0,StrapThickF78),bk,10);m.Ball(V(0,.0725f,.037f),.0036f,new GearMat(new Color(RingR,RingR,RingY),.2f,.4f),6);
      // A collar ring is tilted by the axis (0,1,.25), and a small gold cabochon hangs at its
      // front.
      m.Torus(V(0,.064f,.006f),V(0,1,.25f),.0125f,.0019f,gd,18);m.Cabochon(V(0,.056f,.019f),Vector3.forward,.0034f,.0034f,.002f,gd);
      // The tail curls back and to one side through five points, tapering from .0075 to .0025.
      m.Path(new[]{V(0,.018f,-.036f),V(.004f,StrapThickF78,-.052f),V(.016f,StrapThickF78,-.060f),V(.026f,RingR,-.056f),V(.028f,.028f,-.046f)},u=>Mathf.Lerp(.0075f,.0025f,u),bk,8);return true;}
   }return false;}
}}
