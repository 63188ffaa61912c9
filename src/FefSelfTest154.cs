using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The gauntlet of arcs. It builds four legs on a site raised over the highest ground
    /// nearby. Each leg has one best way across that needs a jump, and a longer way round.
    /// A) the beamed staircase - five 0.9 m ledges, each with a beam in front of it that is
    ///    broken only by a notch, so each ledge can only be climbed under its notch.
    /// B) the double window - two decks 3 m apart with two window walls over the gap, so the
    ///    way across is one leap through both windows. A walkway runs round.
    /// C) the leap of faith - from a deck 2 m up, down through a window and 3 m across onto the
    ///    low deck. A ramp runs round.
    /// D) the crumbling causeway - 24 m of tiles that fall 1.2 s after it steps on them and
    ///    come back 8 s later. A walkway runs round.
    /// Each leg is scored instead of stopping the test, and the summary at the end is the score.
    /// </summary>
    public static class FefSelfTest154
    {
        private static void E(bool ok, string what) => FefSelfTest151.E(ok, what);

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object e in Steps(player, Step, Log)) yield return e;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            FefHireling h = null;
            // O is the horizontal origin of the course. At() adds Y0 for height, so At is only
            // meaningful once the site step has set Y0.
            Vector3 O = new Vector3(-21, 0, 60);
            float Y0 = 0;
            List<FefSelfTest151.Leg> legs = new List<FefSelfTest151.Leg>();
            FefSelfTest151.Leg legA = null;
            Vector3 At(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
            string Rel(Vector3 p) => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";
            yield return Step("v154 start", () => Log("  the gauntlet of arcs: a beamed staircase, a double window, a leap of faith, a crumbling causeway"), 0.3f);

            // The site floor Y0 sits 12 m over the highest ground or water level sampled every 4 m
            // across dx -12..190 and dz -10..40. That grid covers every leg. For example, a
            // highest sample of 37.4 gives Y0 = ceil(49.4) = 50. The generator height is also
            // tried because the loaded ground height alone may be low where the zone isn't loaded.
            yield return Step("v154 clean slate, the site, a companion", delegate{foreach(FefHireling f in FefHire.Mine(player).ToList()) f.Quit("selftest");FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());FefSelfTest145.ClearCourse();float highest=-10000;for(float dx=-12;dx<=190;dx+=4)for(float dz=-10;dz<=40;dz+=4){float ex=O.x+dx,ez=O.z+dz;float ey=ZoneSystem.instance.GetGroundHeight(new Vector3(ex,0,ez));try{if(WorldGenerator.instance!=null)ey=Mathf.Max(ey,WorldGenerator.instance.GetHeight(ex,ez));}catch{}highest=Mathf.Max(highest,ey);}Y0=Mathf.Ceil(Mathf.Max(highest,ZoneSystem.instance.m_waterLevel)+12);FefSelfTest145.s_solid=LayerMask.NameToLayer("static_solid");try{FefSelfTest145.s_mat=FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2","stone_wall_1x1","wood_floor"));}catch{FefSelfTest145.s_mat=null;}Box(At(-8,-1,-8),At(0,0,0));Physics.SyncTransforms();FefSelfTest145.PutPlayer(player,At(-6,0,-6));Log("  site at "+FefSelfTest145.V(At(0,0,0))+", "+(Y0-highest).ToString("0")+" m over the highest ground");string sh=FefSelfTest151.Fef("companion spawn male Human Fighter",Log);E(sh.Contains("joins you"),"spawn failed: "+sh);}, 2f);
            yield return Step("v154 the companion: passive, close follow", delegate{h=FefHire.Mine(player).FirstOrDefault();E(h!=null,"no companion");HireSettings hs=h.Settings;hs.Aggro=HireAggro.Passive;hs.Stay=false;hs.TravelMin=1;hs.TravelMax=3;h.SaveSettings(hs);JobConfig jc=h.Job.Copy();jc.Job=HireJob.Follow;h.SaveJob(jc);h.TeleportTo(At(-3,0,-3));}, 1f);
            for (int n = 0; n < 3; n++)
            {
                float from=0,top=0,vy0=0;bool up=false,down=false;
                yield return Step("v154 calibration jump "+(n+1), delegate{E(h!=null&&h.Hum.IsOnGround(),"it isn't standing to jump");h.Ai.StopMoving();from=h.transform.position.y;top=from;h.Hum.Jump(false);}, 0.02f);
                // Poll once a frame for up to 3 s. The take-off speed is read on the first frame
                // off the ground. Landing counts only after it has been airborne, so standing
                // still at the start isn't taken as a landing.
                float deadline=Time.time+3f;while(Time.time<deadline&&!down&&h!=null){float y=h.transform.position.y;if(!up&&!h.Hum.IsOnGround()){up=true;vy0=h.Hum.GetVelocity().y;}if(up){top=Mathf.Max(top,y);if(h.Hum.IsOnGround())down=true;}yield return null;}
                // The jump is learned only from a complete arc, one with both a take-off and a
                // landing. A jump that timed out is logged but not learned.
                yield return Step("v154 calibration jump "+(n+1)+": measured", delegate{Log("  up at "+vy0.ToString("0.00")+" m/s, "+(top-from).ToString("0.00")+" m high"+(down?"":" (didn't come down?)"));if(up&&down)FefCompanionNav.LearnJump(vy0,top-from,h.Hum.m_jumpForce);}, 0.5f);
            }

            yield return Step("v154 build the gauntlet", delegate{int built=FefSelfTest145.s_built.Count;Humanoid hum=h.Hum;float vy=FefCompanionNav.JumpVy(hum);float grav=FefCompanionNav.Gravity;CapsuleCollider col=hum.m_collider;float cs=Mathf.Max(0.3f,h.transform.lossyScale.y);float H=Mathf.Clamp(col!=null?col.height*cs:1.85f,1f,2.2f);Log("  its jump: up at "+vy.ToString("0.00")+" m/s against "+grav.ToString("0.0")+" m/s2 - "+(vy*vy/(2*grav)).ToString("0.00")+" m high; body "+H.ToString("0.00")+" m tall");

            // the height of the arc dx + 0.3 m past the take-off, for a jump whose air time
            // down to dy carries it gap + 1.15 m across.
            float Deck(float gap,float dx,float dy){float t=FefCompanionNav.FlightTime(vy,grav,dy);float speed=(gap+0.25f+0.6f+0.3f)/t;float d=(dx+0.3f)/speed;return vy*d-0.5f*grav*d*d;}
            // a 0.3 m wall across x from z0 to z1 with a 1.4 m window at zc, its sill just
            // under feet and its lintel a body and 0.35 m over them.
            void Pillars(float x,float z0,float z1,float yLow,float yTop,float zc,float feet){float sill=feet-0.15f;float lintel=feet+H+0.35f;Box(At(x-0.15f,yLow,z0),At(x+0.15f,sill,z1));Box(At(x-0.15f,lintel,z0),At(x+0.15f,yTop,z1));Box(At(x-0.15f,sill,z0),At(x+0.15f,lintel,zc-0.7f));Box(At(x-0.15f,sill,zc+0.7f),At(x+0.15f,lintel,z1));}

            // A) the beamed staircase: five 0.9 m ledges, each with a beam in front of it a
            // body and a quarter over the ledge below, broken only by a 1.2 m notch - so
            // each ledge is climbed under its notch.
            float clear=H+0.25f;
            // The notches alternate around z 4, the middle of the 8 m width. That way beamZ, 1.5 m
            // toward the middle, always lands under solid beam for the probe.
            float[] notch=new float[]{1.25f,6.75f,1.75f,6.25f,3.75f};
            Box(At(0,-1,0),At(6,0,8));
            // Ledge i rises to 0.9·i and starts at x = 6 + 2.4·(i-1). The last ledge runs 8 m as
            // the landing. The beam spans the 1.2 m in front of each lip with its underside
            // `clear` over the lower ledge. The notch gap is 1.2 m, ±0.6 around nz.
            for(int i=1;i<=5;i++){float x=6+2.4f*(i-1),y=0.9f*i;Box(At(x,-1,0),At(i==5?x+8:x+2.4f,y,8));float ex=x,ey=0.9f*(i-1),nz=notch[i-1];Box(At(ex-1.2f,ey+clear,0),At(ex,ey+clear+0.3f,nz-0.6f));Box(At(ex-1.2f,ey+clear,nz+0.6f),At(ex,ey+clear+0.3f,8));}
            Physics.SyncTransforms();
            for(int i=1;i<=5;i++){float x=6+2.4f*(i-1),ey=0.9f*(i-1),y=0.9f*i,nz=notch[i-1];float beamZ=nz<4?nz+1.5f:nz-1.5f;Log("    ledge "+i+" at the notch: "+FefCompanionNav.ProbeJumpUp(h,At(x-0.45f,ey,nz),At(x+0.45f,y,nz))+"; under the beam: "+FefCompanionNav.ProbeJumpUp(h,At(x-0.45f,ey,beamZ),At(x+0.45f,y,beamZ)));}
            // The goal is on the top ledge at 5 × 0.9 = 4.5 m, inside its 8 m run.
            Vector3 legS=At(3,0,4),legG=At(19.6f,4.5f,4);
            var path=new List<Vector3>{legS};for(int i=1;i<=5;i++){path.Add(At(6+2.4f*(i-1)-0.5f,0.9f*(i-1),notch[i-1]));path.Add(At(6+2.4f*(i-1)+0.5f,0.9f*i,notch[i-1]));}path.Add(legG);
            Log("  A) the beamed staircase: five 0.9 m ledges, beams "+clear.ToString("0.00")+" m over each lip, notches at z "+string.Join(", ",notch.Select(v => v.ToString("0.00"))));
            // Leg A is held back and appended after B, C and D, so it runs last.
            legA=new FefSelfTest151.Leg{Name="A) the beamed staircase - up each ledge only under its notch",Start=legS,Goal=legG,
                Best=FefSelfTest151.Poly(path.ToArray()),MaxRatio=1.5f,Floor=Y0,Timeout=60,Teleport=true,MaxDrop=2};
            // B) the double window: two decks 3 m apart, and over the gap two walls with a
            // window each, set where the arc passes 1 m and 2 m out - so the way across is
            // one leap through both. A walkway runs round.
            Box(At(40,-1,10),At(52,0,24));Box(At(55,-1,10),At(67,0,24));
            // These are the arc heights 1 m and 2 m out over the 3 m gap, for a level jump whose
            // air time carries it 3 + 1.15 m. The window sills are set 0.15 m under these heights.
            float bca=Deck(3,1,0),bcb=Deck(3,2,0);
            // The walls stand at x 53 and 54 inside the gap between the decks at 52 and 55. Their
            // windows are centred on z 17.25, the line the start and goal share.
            Pillars(53,10,24,-4,7,17.25f,bca);Pillars(54,10,24,-4,7,17.25f,bcb);
            Box(At(44,-0.5f,24),At(46,0,32));Box(At(44,-0.5f,30),At(63,0,32));Box(At(61,-0.5f,24),At(63,0,32));
            Log("  B) the double window: windows from "+(bca-0.15f).ToString("0.00")+" m and "+(bcb-0.15f).ToString("0.00")+" m up, 1 m and 2 m out over the gap");
            Physics.SyncTransforms();Log("    the leap through: "+FefCompanionNav.ProbeLeap(h,At(51.75f,0,17.25f),At(55.25f,0,17.25f)));
            legs.Add(new FefSelfTest151.Leg{Name="B) the double window - one leap through two windows (not the walkway round)",Start=At(43,0,17.25f),Goal=At(64,0,17.25f),
                Best=21,MaxRatio=1.45f,Floor=Y0,Timeout=50,Teleport=true,MinLeaps=1,
                Must={new FefSelfTest151.Zone("the windows",At(52.5f,-1,16.25f),At(54.5f,4,18.25f))},
                Never={new FefSelfTest151.Zone("the walkway round",At(43,-1,29),At(64,3,33))}});
            // C) the leap of faith: from a deck 2 m up, down through a window wall and 3 m
            // across onto the low deck. A ramp runs round.
            Box(At(85,-1,10),At(97,2,24));Box(At(100,-1,10),At(112,0,24));
            float cva=Deck(3,1.5f,-2);
            // The high deck's top is at 2, so the arc height is measured from feet at 2 + cva.
            Pillars(98.5f,10,24,-4,8,17.25f,2+cva);
            FefSelfTest145.Ramp(At(90,2,26),At(104,0,26),1.6f,0.4f);
            Box(At(89,1.6f,24),At(91,2,27));Box(At(103,-0.4f,24),At(112,0,27));
            Log("  C) the leap of faith: down 2 m across 3 m, the window from "+(2+cva-0.15f).ToString("0.00")+" m up (the high deck's level is 2)");
            Physics.SyncTransforms();Log("    the leap through: "+FefCompanionNav.ProbeLeap(h,At(96.75f,2,17.25f),At(100.25f,0,17.25f)));
            legs.Add(new FefSelfTest151.Leg{Name="C) the leap of faith - down through the window (not the ramp round)",Start=At(88,2,17.25f),Goal=At(109,0,17.25f),
                Best=21,MaxRatio=1.45f,Floor=Y0,Timeout=50,Teleport=true,MinLeaps=1,MaxDrop=4,
                Must={new FefSelfTest151.Zone("the window",At(97.5f,-1,16.25f),At(99.5f,5,18.25f))},
                Never={new FefSelfTest151.Zone("the ramp round",At(89,-1,24.5f),At(105,4,27.5f))}});
            // D) the crumbling causeway: 24 one-metre tiles across the gap, each falling
            // 1.2 s after it steps on it and coming back 8 s after that. A walkway runs round.
            Box(At(130,-1,10),At(138,0,24));Box(At(162,-1,10),At(170,0,24));
            List<GameObject> tiles=new List<GameObject>();
            // Tile i covers x 138+i to 139+i with its top flush with the decks. Its centre,
            // 138.5+i, is what Tick tests against.
            for(int i=0;i<24;i++) tiles.Add(Box(At(130+8+i,-0.3f,16.2f),At(130+9+i,0,17.8f)));
            // Here -1 means "not stepped on this cycle" in stood and "not fallen" in gone.
            float[] stood=new float[tiles.Count],gone=new float[tiles.Count];for(int i=0;i<stood.Length;i++){stood[i]=-1;gone[i]=-1;}
            Box(At(132,-0.5f,24),At(134,0,40));Box(At(132,-0.5f,38),At(168,0,40));Box(At(166,-0.5f,24),At(168,0,40));
            int fell=0;
            legs.Add(new FefSelfTest151.Leg{Name="D) the crumbling causeway - 24 m of tiles that fall 1.2 s after it steps on them (don't stop)",Start=At(134,0,17),Goal=At(166,0,17),
                Best=32,MaxRatio=1.35f,Floor=Y0,Timeout=50,Teleport=true,
                Must={new FefSelfTest151.Zone("the causeway",At(142,-1,16),At(158,3,18))},
                Never={new FefSelfTest151.Zone("the walkway round",At(131,-1,30),At(169,3,41))},
                Tick=(t,hc)=>{Vector3 pos=hc.transform.position;for(int i=0;i<tiles.Count;i++){GameObject tile=tiles[i];if(tile.activeSelf){if(stood[i]<0&&Mathf.Abs(pos.x-(O.x+130+8.5f+i))<0.5f&&Mathf.Abs(pos.z-(O.z+17))<0.9f&&pos.y>Y0-0.5f)stood[i]=t;if(stood[i]>=0&&t-stood[i]>1.2f){tile.SetActive(false);gone[i]=t;fell++;Physics.SyncTransforms();}}else if(t-gone[i]>8f){tile.SetActive(true);stood[i]=-1;Physics.SyncTransforms();}}},
                Done=()=>{Log("  "+fell+" tiles fell away behind it");foreach(GameObject tile in tiles)tile.SetActive(true);Physics.SyncTransforms();}
            });
            if(legA!=null)legs.Add(legA);
            Physics.SyncTransforms();
            // The first two characters of each name, such as "A)", serve as the leg's tag. Every
            // name must therefore be at least two characters long.
            foreach(FefSelfTest151.Leg lg in legs)Log("    plan "+lg.Name.Substring(0,2)+" "+FefCompanionNav.ProbePlan(h,lg.Start,lg.Goal));
            // The box count is the difference from the count before this step, so it covers only
            // the boxes built here.
            Log("  "+(FefSelfTest145.s_built.Count-built)+" boxes, "+legs.Count+" legs, "+legs.Sum(x=>x.Best).ToString("0")+" m of best ways");}, 2f);

            FefSelfTest151.Score score=new FefSelfTest151.Score();
            foreach (object e in FefSelfTest151.RunLegs("v154",player,()=>h,legs,Rel,Step,Log,score)) yield return e;
            // Companions and the roster are cleared again, as at the start, so nothing from the
            // test is left behind. The player is put back on ground level at a fixed spot.
            yield return Step("v154 score and cleanup",delegate{Log("  gauntlet of arcs: "+score.Passed+" of "+score.Ran+" legs solved the best way; walked "+score.Walked.ToString("0")+" m, "+score.Time.ToString("0")+" s on the legs it finished");foreach(FefHireling f in FefHire.Mine(player).ToList())f.Quit("selftest");FefHire.SaveRoster(player,new List<FefHire.RosterEntry>());FefSelfTest145.ClearCourse();Vector3 back=new Vector3(-11,0,-10);back.y=FefSelfTest145.SafeY(back);player.TeleportTo(back,Quaternion.identity,true);}, 2f);
        }

        internal static GameObject Box(Vector3 a,Vector3 b)=>FefSelfTest145.Box(a,b);
    }
}
