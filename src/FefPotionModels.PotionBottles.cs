/*
 * Builds the 3D model for a potion-like item from its string id as a GearMesh made of lathed
 * profiles, tubes, tori, gems and swept paths. Potion first offers the id to a fixed chain of
 * helper builders, plus one inline book case. The first helper that returns true ends the call, so
 * earlier helpers win over later ones for the same id. Only ids that no helper claims reach the
 * switch. There, most cases draw a glass body from a radius-by-height profile through Bottle, then
 * add stoppers, labels and trim around it. A transform pushed onto the mesh applies to every shape
 * until the matching Pop, so each case must keep Push and Pop balanced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

public static partial class FefPotionModels
{
    /// <summary>
    /// Returns a new mesh on every call. The colour c feeds the default liquid and several helpers,
    /// but some cases below replace it with a fixed colour.
    /// </summary>
    public static GearMesh Potion(string id, Color c)
    {
        // The default liquid material is built once here and reused by the cases that pass
        // `liquid`. s_lastProf is static state shared across calls, and it is cleared before any
        // helper runs.
        var m = new GearMesh(); var liquid = Liquid(c, .18f); s_lastProf = null;
        // Order decides precedence: each helper either builds the whole model into m and returns
        // true, or returns false so the next one is tried. PotionKit is reached twice. It is
        // offered early only for ids where IsHide9 is true, ahead of PotionTriage, PotionRune and
        // the rest, and otherwise it gets its later unguarded turn.
        if (PotionItemfix3(m, id)) return m; if (PotionFood(m, id) || PotionDrops(m, id)) return m; if (PotionPartsFix10(m, id)) return m; if (PotionPartsFix9(m, id)) return m; if (PotionPartsFix8(m, id)) return m; if (PotionPartsFix7(m, id)) return m; if (PotionPartsFix6(m, id)) return m; if (PotionPartsFix(m, id) || PotionPartsFix2(m, id) || PotionPartsFix3(m, id) || PotionPartsFix4(m, id) || PotionPartsFix5(m, id)) return m; if (id == "ManualOfGolems") { BookGolem(m); return m; } if (PotionKitFix(m, id)) return m; if (PotionPC2C(m, id)) return m; if (PotionPartsRedo(m, id)) return m; if (PotionExtra3(m, id, c)) return m; if (Potion2(m, id, c)) return m; if (PotionExtra(m, id)) return m; if (PotionBooks(m, id)) return m; if (IsHide9(id) && PotionKit(m, id)) return m; if (PotionTriage(m, id)) return m; if (PotionRune(m, id, c)) return m; if (PotionF56(m, id)) return m; if (PotionParts(m, id)) return m; if (PotionF12(m, id)) return m; if (PotionKit(m, id)) return m; if (PotionF2(m, id)) return m; if (PotionF1(m, id, c, liquid)) return m;
        // Reached only when every helper above declined the id. Every case ends with break, so
        // control always falls through to the final return.
        switch (id)
        {
            case "PotionHealing": case "PotionGreaterHealing": case "PotionSupremeHealing": case "PotionSuperiorHealing":
            {
                // Maps the four ids to tiers 0 to 3. Supreme is the fall-through value 3, and
                // Superior is 2 even though it is listed last among the labels.
                int tier = id == "PotionHealing" ? 0 : id == "PotionGreaterHealing" ? 1 : id == "PotionSuperiorHealing" ? 2 : 3;
                // A uniform scale per tier (1, 1.07, 1.18, 1.42), applied through the Push below,
                // so higher tiers use the same profile drawn larger.
                float s = tier == 3 ? 1.42f : tier == 2 ? 1.18f : tier == 1 ? 1.07f : 1f;
                var prof = new List<Vector2> { new(.001f,0f), new(.028f,.002f), new(.044f,.018f), new(.048f,.042f), new(.041f,.066f), new(.018f,.084f), new(.0125f,.094f), new(.0125f,.118f), new(.016f,.121f), new(.016f,.126f), new(.0115f,.127f) };
                m.Push(Matrix4x4.Scale(Vector3.one * s));
                // Tier 3 ignores c and uses a fixed crimson. Tier 2 blends c halfway toward dark
                // red, and tiers 0 and 1 use c unchanged.
                Color liq = tier >= 3 ? new Color(.78f, .04f, .22f) : tier == 2 ? Color.Lerp(c, new Color(.55f,.05f,.1f), .5f) : c;
                // The liquid's second argument rises with tier: 0.22, 0.30 and 0.38 for tiers 0 to
                // 2, then 0.9 for tier 3. Tier 3 also gets the larger 0.082 value instead of 0.07.
                Bottle(m, prof, tier >= 3 ? .082f : .07f, Liquid(liq, tier >= 3 ? .9f : .22f + tier * .08f), 22);
                // From tier 1 up, three thin rings stack on the neck at heights 0.097, 0.104 and
                // 0.111. They are silver for tier 1 and gold from tier 2.
                CorkAndSeal(m, .122f, .0115f, Wax); LabelBand(m, .038f, .048f, .022f); if (tier >= 1) for (int yy = 0; yy < 3; yy++) m.Torus(new Vector3(0, .097f+yy*.007f, 0), Vector3.up, .0135f, .0013f, tier >= 2 ? Gold : Silver, 16, 4);
                // Tier 2 gets 6 vertical gold ribs and tier 3 gets 9. Each rib samples 11 heights
                // from 0.004 to 0.084 and sits 0.0018 outside the profile radius from RadiusAt, so
                // it hugs the glass. The belt torus at height 0.042 uses radius 0.0495, which is
                // 0.0015 outside the profile's 0.048 at that height.
                if (tier >= 2) { int rings = tier >= 3 ? 9 : 6; for (int i=0;i<rings;i++) { float ang=Mathf.PI*2*i/rings; var pts=new List<Vector3>(); for(int k=0;k<=10;k++){ float yv=Mathf.Lerp(.004f,.084f,k/10f); float rr=RadiusAt(prof,yv)+.0018f; pts.Add(new Vector3(Mathf.Cos(ang)*rr,yv,Mathf.Sin(ang)*rr)); } m.Path(pts,_=>.0013f,Gold,4);} m.Torus(new Vector3(0,.042f,0),Vector3.up,.0495f,.0016f,Gold,32,4);}
                // Tier 3 adds two more hugging rings at heights 0.014 and 0.066, a gold collar,
                // and six gems spaced 60 degrees apart on the collar rim at radius 0.0185. Each
                // gem tilts slightly upward from its outward direction. A raised crown then
                // carries one top gem, and all seven gems share one material.
                if (tier >= 3) { m.Torus(new Vector3(0,.014f,0),Vector3.up,RadiusAt(prof,.014f)+.0018f,.002f,Gold,32,4); m.Torus(new Vector3(0,.066f,0),Vector3.up,RadiusAt(prof,.066f)+.0018f,.0016f,Gold,32,4); m.Tube(new Vector3(0,.118f,0),new Vector3(0,.127f,0),.0185f,.0185f,Gold,16); var gemM=GearMat.Gem(new Color(1f,.15f,.3f),.95f); for(int i=0;i<6;i++){ float a=Mathf.PI*2*i/6f; m.Gem(new Vector3(Mathf.Cos(a)*.0185f,.1235f,Mathf.Sin(a)*.0185f),new Vector3(Mathf.Cos(a),.2f,Mathf.Sin(a)).normalized,.0042f,gemM,6,.45f,.9f,.55f); } m.Tube(new Vector3(0,.126f,0),new Vector3(0,.138f,0),.0125f,.0105f,Gold,12); m.Gem(new Vector3(0,.1475f,0),Vector3.up,.011f,gemM,8,.45f,.9f,.55f); }
                // Balances the scale pushed before drawing, so later shapes are not scaled.
                m.Pop(); break;
            }

            case "PotionFireResistance": case "PotionColdResistance": case "PotionLightningResistance": case "PotionPoisonResistance": case "PotionNecroticResistance": case "Antitoxin":
            {
                // ResistanceBody supplies the profile along with the side count and the value
                // passed on to Bottle. Both vary with id.
                var prof=ResistanceBody(id,out int sides,out float rr);
                Bottle(m,prof,rr,liquid,sides);
                m.Tube(new Vector3(0,.126f,0),new Vector3(0,.152f,0),.0105f,.0115f,Cork,12);
                m.Tube(new Vector3(0,.146f,0),new Vector3(0,.156f,0),.0128f,.0128f,Silver,12);
                // Each element id gets its own tag colour. PotionPoisonResistance and Antitoxin
                // both fall to the final green.
                var tagCol=id=="PotionFireResistance"?new Color(1f,.4f,.1f):id=="PotionColdResistance"?new Color(.5f,.85f,1):id=="PotionLightningResistance"?new Color(1f,.95f,.4f):id=="PotionNecroticResistance"?new Color(.6f,.3f,.8f):new Color(.4f,.9f,.3f);
                // The tag grows on faceted bodies: x1.15 for 8 sides, x1.28 for 6 sides, and
                // unscaled for any other count.
                Tag(m,WandGripTop,.0115f*(sides==8?1.15f:sides==6?1.28f:1f),tagCol,Silver);
                LabelBand(m,.05f,.018f,RingY); break;
            }
            case "PotionFrostGiantStrength": case "PotionStormGiantStrength": case "PotionStoneGiantStrength": case "PotionCloudGiantStrength": case "PotionHillGiantStrength": case "PotionFireGiantStrength":
            {
                // Titanic torso bottles with a chest emblem
                var prof=GiantBody(id,out int sides,out float rr,out float pommel);
                // PotionStormGiantStrength has no explicit test and takes the final violet, just
                // as it takes the final 1.16 scale on the next line.
                Color symCol=id=="PotionHillGiantStrength"?new Color(.6f,.42f,.25f):id=="PotionFrostGiantStrength"?new Color(.55f,.85f,1f):id=="PotionFireGiantStrength"?new Color(1f,.4f,.1f):id=="PotionStoneGiantStrength"?new Color(.36f,.34f,.3f):id=="PotionCloudGiantStrength"?new Color(.92f,.95f,1f):new Color(.55f,.45f,1f);
                // The overall size ranks the giants from hill (0.84) up to storm (1.16).
                float gs=id=="PotionHillGiantStrength"?.84f:id=="PotionStoneGiantStrength"?.9f:id=="PotionFrostGiantStrength"?.94f:id=="PotionFireGiantStrength"?1f:id=="PotionCloudGiantStrength"?1.08f:1.16f;
                // The scale stays pushed for the whole case and is popped only at the end, so the
                // stopper, tag, plates and emblem are scaled too.
                m.Push(Matrix4x4.Scale(new Vector3(gs,gs,gs)));
                // The out value rr from GiantBody is used here as a Y rotation in degrees, and
                // only the bottle body is drawn inside this rotation.
                m.Push(Matrix4x4.Rotate(Quaternion.Euler(0,rr,0)));
                bool fire=id=="PotionFireGiantStrength"; bool hill=id=="PotionHillGiantStrength";
                // Fire, hill, frost and cloud use fixed liquid colours. Stone and storm blend c 65
                // percent toward the emblem colour. GiantBody's pommel output supplies Bottle's
                // third argument.
                Bottle(m,prof,pommel,fire?Liquid(new Color(.7f,WandGripTop,RingY),.75f):hill?Liquid(new Color(.33f,.4f,.14f),WandGripTop):id=="PotionFrostGiantStrength"?Liquid(new Color(.22f,.55f,.9f),.25f):id=="PotionCloudGiantStrength"?Liquid(new Color(.55f,.65f,.85f),.3f):Liquid(Color.Lerp(c,symCol,.65f),.25f),sides);
                // Removes only the rotation, so everything below is drawn scaled but not turned.
                m.Pop();
                CorkAndSeal(m,.122f,.014f,Wax,false); m.Tube(new Vector3(0,.128f,0),new Vector3(0,.138f,0),.0165f,.0165f,Iron,10);
                Tag(m,.1f,.015f*(sides==8?1.1f:sides==6?1.22f:sides==4?1.2f:1f),symCol,Iron);
                bool cyl=sides>=12;
                // Finds how far in front of the axis the emblem sits. Bodies with 12 or more sides
                // count as round, and the emblem goes 0.0042 outside the profile radius. Faceted
                // bodies use the flat-face distance, radius × cos(π/sides): for 8 sides and radius
                // 0.04 that gives about 0.037, plus 0.0015.
                float face=cyl?RadiusAt(prof,.042f)+.0042f:RadiusAt(prof,.04f)*Mathf.Cos(Mathf.PI/sides)+.0015f;
                if(cyl) LabelBand(m,.04f,.05f,WandPommel);
                // Faceted bodies get a flat label plate 0.052 wide and 0.044 tall on the +Z side,
                // centred at height 0.04. Round bodies use the wrapped LabelBand above instead.
                if(!cyl) m.Plate(new List<Vector2> { new(-.026f,-.022f),new(.026f,-.022f),new(.026f,.022f),new(-.026f,.022f)},new Vector3(0,.04f,face),Vector3.right,Vector3.up,.0015f,Label,false);
                // A thin strip across the bottom quarter of the plate, set 0.0012 further out so
                // it lies on top. Fire uses a dark material for it, and every other giant uses its
                // emblem colour.
                if(!cyl) m.Plate(new List<Vector2> { new(-.026f,-.022f),new(.026f,-.022f),new(.026f,-.014f),new(-.026f,-.014f)},new Vector3(0,.04f,face+.0012f),Vector3.right,Vector3.up,.0012f,fire?new GearMat(new Color(.16f,.14f,.14f),.1f,.3f):new GearMat(symCol,0,.4f),false);
                // The emblem gem is fully bright only for fire (1 versus 0.6).
                m.Cabochon(new Vector3(0,.042f,face+.0015f),Vector3.forward,.0085f,.0085f,.004f,GearMat.Gem(symCol,fire?1f:.6f),12);
                // Four ember beads spaced StrapThickF78 apart along X, alternating between heights
                // 0.022 and 0.026.
                if(fire&&!cyl) for(int i=0;i<4;i++) m.Ball(new Vector3(-.018f+i*StrapThickF78,.022f+i%2*.004f,face+.0016f),.0028f,GearMat.Gem(new Color(1f,.5f,.1f),1f),6);
                if(id=="PotionCloudGiantStrength")
                {
                    // Four overlapping white balls clustered above the stopper at heights 0.143 to
                    // 0.152.
                    var puffs=new[]{new Vector3(0,.146f,0),new Vector3(.011f,.143f,.003f),new Vector3(-.01f,.143f,-.003f),new Vector3(.002f,.152f,.004f)};
                    foreach(var p in puffs) m.Ball(p,.0095f,new GearMat(new Color(.97f,.98f,1f),0,.3f,.25f),8);
                }
                // Pops the scale pushed at the start of the case.
                m.Pop();break;
            }

            case "PotionHeroism":
            {
                var prof = new List<Vector2>();
                // Thirteen samples from u = 0 to 1 give a flame-like swell. The radius is 0.042 ×
                // sin(π·u^0.7) × (1 − 0.55u), which is zero at both ends and is clamped to 0.001,
                // so the base and top stay closed. Height is u × WandGripTop.
                for (int i = 0; i <= 12; i++) { float u=i/12f; prof.Add(new Vector2(Mathf.Max(0.001f,.042f*Mathf.Sin(Mathf.PI*Mathf.Pow(u,0.7f))*(1-.55f*u)), u*WandGripTop)); }
                // Two extra points add a straight neck above the curved body.
                prof.Add(new Vector2(StrapThickF78,.122f)); prof.Add(new Vector2(StrapThickF78,.13f));
                Bottle(m, prof, .065f, Liquid(c, .3f), 20);
                m.Tube(new Vector3(0,.116f,0),new Vector3(0,.138f,0),.0108f,.0122f,Gold,12);
                // Five gold spikes spaced 72 degrees apart on a 0.0095 circle form a crown. Each
                // narrows from 0.0034 to 0.0004 and leans inward to 90 percent of its base offset.
                for (int i = 0; i < 5; i++) { float a=Mathf.PI*2*i/5f; var x=Mathf.Cos(a)*.0095f; var z=Mathf.Sin(a)*.0095f; m.Tube(new Vector3(x,.134f,z),new Vector3(x*.9f,.152f,z*.9f),.0034f,.0004f,Gold,6); }
                LabelBand(m, .035f, .04f, .018f);
                break;
            }
            case "PotionClimbing":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(.035f,.002f), new(WandPommel,RingR), new(WandPommel,.075f), new(RingY,.095f), new(StrapThickF78,.102f), new(.011f,.116f), new(.0135f,.118f), new(.0135f,.122f), new(.01f,.123f) };
                Bottle(m, prof, .08f, liquid, 20, .45f);
                // A short band of two points at fixed radius 0.0465, lathed around the body from
                // height StrapThickF78 to 0.055 as a stitched leather strap.
                var strap=new List<Vector2>{new(.0465f,StrapThickF78),new(.0465f,.055f)}; m.Lathe(Vector3.zero,Vector3.up,strap,new GearMat(new Color(.35f,.22f,WandGripTop),0,.3f,0,"leatherstitch"),20,1,.47f);
                // The torus sits at x = 0.05 with its axis along Z, so it stands upright as a loop
                // on the strap's side.
                CorkAndSeal(m, .118f, .01f, Wax); m.Torus(new Vector3(0.05f,.05f,0), Vector3.forward, StrapThickF78, .0025f, new GearMat(new Color(.3f,.18f,.1f),0,.3f,0,"leather"), 14, 5);
                break;
            }
            case "PotionWaterBreathing":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(.025f,.003f), new(.04f,.022f), new(.04f,.048f), new(.025f,.066f), new(.011f,.072f), new(.011f,.098f), new(.0145f,.1f), new(.0145f,.104f), new(.01f,.105f) };
                Bottle(m, prof, .052f, Liquid(c,.35f), 20);m.Tube(new Vector3(0,.098f,0),new Vector3(0,.11f,0),.0098f,.0105f,Cork,12);
                var inner = new GearMat(new Color(.95f,.85f,.78f),0,.6f);
                // Seven short strokes fan from the stopper top over angles from -1.1 to 1.1
                // radians. Each ends at x = sin(a) × 0.016 and rises by cos(a) × 0.006, so the
                // middle stroke is tallest. Stroke width shrinks by 40 percent along each stroke.
                for (int i = 0; i < 7; i++) { float a = Mathf.Lerp(-1.1f,1.1f,i/6f); m.Path(new[]{new Vector3(0,.11f,0),new Vector3(Mathf.Sin(a)*.016f,.122f+Mathf.Cos(a)*.006f,.004f)},v=>.003f*(1-v*.4f),inner,5); }
                // Five glass bubbles stepped 2.3 radians apart around a 0.025 circle, each 0.007
                // higher than the last.
                for (int i=0;i<5;i++)m.Ball(new Vector3(Mathf.Cos(i*2.3f)*.025f,RingR+i*.007f,Mathf.Sin(i*2.3f)*.025f),.003f,Glass,6);
                NeckTie(m, .08f, .011f);
                break;
            }
            case "PotionInvulnerability":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(.04f,.002f), new(.043f,.01f), new(.043f,.07f), new(.035f,.085f), new(.015f,.094f), new(.013f,.112f), new(.017f,.115f), new(.017f,WandGripTop), new(StrapThickF78,.121f) };
                Bottle(m, prof, .075f, Liquid(new Color(.42f,.5f,.66f),.15f), 18);
                float[] cabUps = { StrapThickF78, .04f, .068f };
                // Three iron hoops at radius 0.0445 sit just outside the 0.043 body wall.
                foreach (var u in cabUps) m.Torus(new Vector3(0,u,0),Vector3.up,.0445f,.003f,Iron,24,5);
                // Four vertical iron bars at 90-degree steps, centred at height 0.04, tie the
                // hoops together.
                for (int i = 0; i < 4; i++) { float a = Mathf.PI/2*i; m.Box(new Vector3(Mathf.Cos(a)*.044f,.04f,Mathf.Sin(a)*.044f),new Vector3(.006f,.06f,.006f),Iron); }
                // The cap profile goes from radius 0.018 at its base to nearly zero at 0.016 up,
                // giving a pointed iron cap.
                CorkAndSeal(m, .116f, StrapThickF78, Wax, false);m.Lathe(new Vector3(0,WandGripTop,0),Vector3.up,new[]{new Vector2(.018f,0),new Vector2(.018f,StrapThickF78),new Vector2(.001f,.016f)},Iron,12);
                break;
            }
            case "PotionGaseousForm":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(WandPommel,.003f), new(.052f,.022f), new(WandPommel,.046f), new(.016f,.066f), new(.013f,.09f), new(.017f,.093f), new(.017f,.097f), new(StrapThickF78,.098f) };
                Bottle(m, prof, .04f, Liquid(new Color(.46f,.42f,.6f),WandGripTop), 22);
                // A glass stopper lathed upward from height 0.09, whose bulb narrows to a point.
                m.Lathe(new Vector3(0,.09f,0),Vector3.up,new[]{new Vector2(.011f,0),new Vector2(.011f,.01f),new Vector2(RingR,.018f),new Vector2(.016f,RingY),new Vector2(.001f,.033f)},Glass,14);
                // Three wisps, each with 9 points spiralling at radius RingR while rising by
                // RingR. Their start angles are offset by 2 radians each, and they thin to zero
                // width at the end.
                for (int i = 0; i < 3; i++) { var wisp = new List<Vector3>(); for (int k = 0; k <= 8; k++) { float t = k/8f; wisp.Add(new Vector3(Mathf.Sin(t*5f+i*2f)*RingR, .042f+t*RingR, Mathf.Cos(t*5f+i*2f)*RingR)); } m.Path(wisp,u=>.003f*(1-u),new GearMat(new Color(.85f,.85f,.9f),0,.4f,.15f),5); }
                LabelBand(m, RingR, .048f, .016f);
                break;
            }
            case "PotionSpeed":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(.022f,.002f), new(.028f,StrapThickF78), new(.028f,.05f), new(StrapThickF78,.07f), new(.009f,.075f), new(.009f,.135f), new(StrapThickF78,.138f), new(StrapThickF78,.142f), new(.008f,.143f) };
                Bottle(m, prof, .06f, Liquid(c,.45f), 18);
                // Draws a glass thread that winds 4.5 turns (9π radians) over 41 samples from
                // height 0.004 to 0.13. It stays 0.003 outside the profile radius at each height,
                // so it follows the bulb and the long neck.
                var pts = new List<Vector3>(); for (int i=0;i<=40;i++) { float t=i/40f; float y=Mathf.Lerp(.004f,.13f,t); float r=RadiusAt(prof,y)+.003f; float a=t*Mathf.PI*9; pts.Add(new Vector3(Mathf.Cos(a)*r,y,Mathf.Sin(a)*r)); }
                m.Path(pts,_=>.0018f,Glass,5);
                m.Tube(new Vector3(0,.136f,0),new Vector3(0,.15f,0),.0082f,.009f,Cork,10);m.Gem(new Vector3(0,.158f,0),Vector3.up,.007f,Gold,4,2.2f,.4f,.1f);
                break;
            }
            case "PotionFlying":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(RingY,.002f), new(.04f,RingR), new(.04f,WandPommel), new(.028f,.062f), new(.011f,.07f), new(.011f,.098f), new(.0145f,.1f), new(.0145f,.104f), new(.01f,.105f) };
                Bottle(m, prof, .05f, Liquid(new Color(.42f,.66f,.95f),.15f), 20);CorkAndSeal(m, .1f, .0105f, new GearMat(new Color(.85f,.85f,.9f),0,.5f));
                var plume=new GearMat(new Color(.97f,.96f,.92f),0,.3f);
                // half takes the values -1 and +1 to mirror the wing. Each side has three feathers
                // angled 22, 44 and 66 degrees above horizontal. They get shorter (0.032, 0.027,
                // 0.022) and start slightly higher each step.
                for(int half=-1;half<2;half+=2)for(int i=0;i<3;i++){var ang=(22+i*22)*Mathf.Deg2Rad;var len=.032f-i*.005f;var pos=new Vector3(half*.0095f,.082f+i*.003f,0);var dir=new Vector3(half*Mathf.Cos(ang),Mathf.Sin(ang),0);
                        // Each feather is a half-ellipsoid centred midway along its direction. Its
                        // width axis is perpendicular to that direction in the XY plane and
                        // flipped by half, so both sides face the same way.
                        m.Ellipsoid(pos+dir*len*.5f,dir*len*.5f,new Vector3(-dir.y*half,dir.x*half,0)*.0075f,Vector3.forward*.0028f,plume,8,-Mathf.PI/2,Mathf.PI/2);
                        }
                LabelBand(m,RingY,.04f,.016f);
                break;
            }
            case "PotionInvisibility":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(.026f,.002f), new(.034f,.014f), new(.034f,.06f), new(RingR,.078f), new(.01f,.084f), new(.01f,.108f), new(.013f,.11f), new(.013f,.114f), new(.0095f,.115f) };
                Bottle(m, prof, .07f, new GearMat(new Color(.5f,.78f,.84f),0,.98f,.1f), 20);
                m.Tube(new Vector3(0,.11f,0),new Vector3(0,.125f,0),.0095f,.0105f,Cork,12);
                m.Lathe(new Vector3(0,WandGripTop,0),Vector3.up,new[]{new Vector2(.0125f,0),new Vector2(.0125f,.008f),new Vector2(.001f,.011f)},Silver,12);
                break;
            }
            case "PotionGrowth":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(RingY,.002f), new(.042f,.022f), new(.036f,WandPommel), new(.022f,.055f), new(.027f,.068f), new(.022f,.083f), new(.011f,.09f), new(.011f,.104f), new(.0145f,.106f), new(.0145f,.11f), new(.01f,.111f) };
                Bottle(m, prof, .062f, Liquid(c,.25f), 20);
                m.Tube(new Vector3(0,.104f,0),new Vector3(0,.118f,0),.0098f,.0105f,Cork,12);
                var vine = new GearMat(new Color(.25f,.45f,.15f),0,.3f);
                var coil = new List<Vector3>();
                // The vine winds two full turns (4π) in 31 samples from height 0.006 to 0.095,
                // kept 0.002 outside the profile.
                for (int i = 0; i <= 30; i++) { float t = i/30f; float y = Mathf.Lerp(.006f,.095f,t); float r = RadiusAt(prof,y)+.002f; float a = t*Mathf.PI*4; coil.Add(new Vector3(Mathf.Cos(a)*r,y,Mathf.Sin(a)*r)); }
                m.Path(coil,u=>.0018f,vine,4);
                m.Path(new[]{new Vector3(.001f,.112f,0),new Vector3(.004f,.124f,0),new Vector3(.008f,.131f,0)},u=>.0013f,vine,5);
                // The leaf is placed along the unit direction (0.6, 0.8) from the tendril tip
                // drawn just above, so it continues the tendril upward and outward.
                var d = new Vector3(.6f,.8f,0).normalized; m.Ellipsoid(new Vector3(.008f,.131f,0)+d*StrapThickF78,d*.013f,new Vector3(-d.y,d.x,0)*.0065f,Vector3.forward*.0018f,vine,8,-Mathf.PI/2,Mathf.PI/2);
                break;
            }
            case "PotionFireBreath":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(.034f,.002f), new(.046f,.024f), new(.042f,.05f), new(RingR,.068f), new(StrapThickF78,.074f), new(StrapThickF78,.094f), new(.016f,.097f), new(.016f,.101f), new(.011f,.102f) };
                Bottle(m, prof, .06f, Liquid(c,.6f), 20);
                var flame = new GearMat(new Color(1f,.55f,.15f),0,.9f,.9f);var spikes=new List<Vector2>();
                // Nine samples form the flame shape. The radius follows a sine that starts at
                // 0.15π and falls to zero at the top, and it also shrinks by up to 40 percent. It
                // is clamped to at least 0.0008, so the tip stays a point over a height of 0.034.
                for (int i = 0; i <= 8; i++) { float t=i/8f; spikes.Add(new Vector2(Mathf.Max(.0008f,StrapThickF78*Mathf.Sin(Mathf.PI*(.15f+t*.85f))*(1-t*.4f)),t*.034f)); }
                m.Tube(new Vector3(0,.092f,0),new Vector3(0,.1f,0),.011f,.011f,Glass,12);
                m.Lathe(new Vector3(0,.1f,0),Vector3.up,spikes,flame,12);
                LabelBand(m,RingY,.046f,.018f);
                break;
            }
            case "ElixirOfHealth":
            {
                var prof = new List<Vector2> { new(.001f,0f), new(RingY,.001f), new(.034f,.008f), new(.034f,.072f), new(RingR,.088f), new(.011f,.092f), new(.011f,.11f), new(.0145f,.112f), new(.0145f,.116f), new(.01f,.117f) };
                // The body uses 6 sides, and the metal bands below also use 6 sides, so they
                // follow the same hexagonal faces.
                Bottle(m, prof, .062f, Liquid(new Color(.95f,.5f,.1f),.35f), 6);
                var bands = new GearMat(new Color(1f,.82f,.3f),.8f,.6f,.25f,"plate");
                // The base band is lathed just outside the 0.034 body radius, at 0.0358.
                m.Lathe(Vector3.zero,Vector3.up,new[]{new Vector2(.0358f,0),new Vector2(.0358f,StrapThickF78),new Vector2(.0352f,.0125f)},bands,6);
                m.Lathe(Vector3.up*.066f,Vector3.up,new[]{new Vector2(.0358f,0),new Vector2(.0358f,.005f),new Vector2(.0275f,.013f)},bands,6);
                LabelBand(m,.036f,.034f,RingY);
                m.Tube(new Vector3(0,.108f,0),new Vector3(0,.123f,0),.0098f,.0108f,Cork,12);
                // A gold cup at WandGripTop holds the top gem drawn at 0.1295.
                m.Lathe(new Vector3(0,WandGripTop,0),Vector3.up,new[]{new Vector2(.0122f,0),new Vector2(.0122f,.004f),new Vector2(.0085f,.006f)},bands,12);
                m.Gem(new Vector3(0,.1295f,0),Vector3.up,.0075f,GearMat.Gem(new Color(1f,.45f,.4f),.8f),6,.45f,.9f,.55f);
                break;
            }

            case "OilOfSharpness": case "OilOfSlipperiness":
            {
                bool sharp=id=="OilOfSharpness"; var blade=new GearMat(sharp?new Color(.35f,.33f,.35f):new Color(.66f,.42f,.28f),sharp?.4f:0,.35f,0,sharp?"plate":"leather");
                var prof = new List<Vector2> { new(.001f,0f), new(RingY,.001f), new(.042f,.018f), new(.04f,.04f), new(.022f,.056f), new(StrapThickF78,.06f), new(StrapThickF78,.072f), new(.016f,.075f), new(.016f,.079f), new(.011f,.08f) };
                // The body is lathed directly in the blade material instead of going through
                // Bottle, so it gets no separate liquid fill.
                m.Lathe(Vector3.zero,Vector3.up,prof,blade,18,1,1);
                m.Path(new[]{new Vector3(StrapThickF78,.072f,0),new Vector3(.024f,.078f,0),new Vector3(RingY,.084f,0)},u=>Mathf.Lerp(.006f,.0035f,u),blade,8);
                // The wrap's profile has negative heights, so it hangs down from 0.074 and flares
                // out to radius 0.026 over the shoulder.
                CorkAndSeal(m, .076f, .0105f, sharp?new GearMat(new Color(.15f,.15f,.18f),0,.5f):Wax);m.Lathe(new Vector3(0,.074f,0),Vector3.up,new[]{new Vector2(.0125f,0),new Vector2(.026f,-.008f),new Vector2(.025f,-.012f),new Vector2(.0125f,-.004f)},new GearMat(sharp?new Color(.6f,.15f,.1f):new Color(.75f,.7f,.55f),0,.1f,0,"weave"),14);
                // liquid teardrop
                m.Path(new[]{new Vector3(.028f,.083f,.002f),new Vector3(.036f,.05f,.004f),new Vector3(.04f,RingY,.004f)},u=>.002f*(1-u*.5f),Liquid(c,.1f),5);
                break;
            }
            case "BasicPoison":
            {
                // A narrow vial no wider than 0.015, with a 14-sided body.
                var prof = new List<Vector2> { new(.001f,0f), new(StrapThickF78,.001f), new(.015f,.008f), new(.015f,.07f), new(.01f,.078f), new(.009f,.09f), new(StrapThickF78,.092f), new(StrapThickF78,.096f), new(.0085f,.097f) };
                Bottle(m, prof, .06f, Liquid(c,.35f), 14);
                CorkAndSeal(m, .094f, .009f, new GearMat(new Color(.06f,.06f,.07f),0,.6f));
                Tag(m, .084f, .009f, new Color(.4f,.95f,.2f), new GearMat(GearMat.Bone,0,.3f));
                break;
            }

            case "DustOfDisappearance":
            {
                // The pouch is a lathed cloth solid rather than a Bottle, so it has no glass or
                // liquid.
                var pouch=new GearMat(new Color(.42f,.48f,.62f),0,.1f,0,"weave");var prof=new List<Vector2>{new(.001f,0),new(.028f,.003f),new(.04f,.022f),new(.038f,WandPommel),new(.018f,.064f),new(StrapThickF78,.068f),new(RingR,.078f),new(.026f,.086f),new(.022f,.09f)};
                m.Lathe(Vector3.zero,Vector3.up,prof,pouch,16);
                // The twine tie at height 0.067 gathers the pouch neck.
                m.Torus(new Vector3(0,.067f,0),Vector3.up,.0135f,.0022f,Twine,16,4);
                var dustM=new GearMat(new Color(.8f,.85f,1f),0,.9f,1.2f);
                for (int i=0;i<9;i++)
                {
                    // Nine specks trail outward and down. Each step moves 0.004 farther out along
                    // X and 0.009 lower, from height 0.084 down to 0.012, and sin(i) scatters them
                    // in Z.
                    m.Gem(new Vector3(RingR+i*.004f,.084f-i*.009f,Mathf.Sin(i)*.008f),Vector3.up,.002f,dustM,4,.45f,.9f,.55f);
                }
                break;
            }


        // default: cork-sealed generic bottle
            default:
            {
                // Used for every id that neither the helpers nor the cases above handle.
                var prof=new List<Vector2>{new(.001f,0f),new(RingY,.002f),new(.04f,RingR),new(.04f,.05f),new(RingR,.07f),new(.011f,.075f),new(.011f,.1f),new(.0145f,.102f),new(.0145f,.106f),new(.01f,.107f)};
                Bottle(m, prof, .055f, liquid, 20);
                CorkAndSeal(m, .102f, .0105f, Wax); LabelBand(m,RingY,.04f,.018f);break;
            }
        }
        // Cases draw into m in place, so the same mesh is returned whether or not a case matched.
        return m;
    }

}
