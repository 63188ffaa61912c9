#if !FEF_RELEASE
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using BepInEx; using HarmonyLib; using UnityEngine;
using Splatform;
using Jotunn.Managers;

namespace FairyRace
{
    // Version 157: LIVING LABYRINTHS. Five legs whose companion route is
    // measured while the course changes under it:
    //
    //   (a) a BLINKING RUN: the middle row of stones comes and goes every 5 s.
    //   (b) a TURNING BRIDGE: a bridge that turns a quarter every 6 s.
    //   (c) a CLOSING ROOM: a small room whose doors shut once the companion is in.
    //   (d) a LEDGE SPIRAL: five ledges climbing round a pillar to its top.
    //   (e) a RELAY: a 2.5 m leap, a 0.9 m ledge, a 2 m drop, a 0.6 m beam, a 2.5 m leap down.
    public static class FefSelfTest157
    {
        static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            FefHireling h = null;
            Vector3 O = new Vector3(-21f, 0f, 60f);
            float Y0 = 0f;
            var legs = new List<FefSelfTest151.Leg>();
            FefSelfTest151.Score score = null;

            Vector3 P(float x, float y, float z) { return new Vector3(O.x + x, Y0 + y, O.z + z); }
            GameObject Box(Vector3 a, Vector3 b) { return FefSelfTest145.Box(a, b); }
            string V(Vector3 p) { return "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")"; }
            bool Near(FefHireling hc, Vector3 p, float r) { return hc != null && Utils.DistanceXZ(hc.transform.position, p) < r; }
            bool Airborne(FefHireling hc) { return hc != null && !hc.Hum.IsOnGround() && !hc.Hum.IsSwimming(); }

            yield return Step("v157 start", () =>
            {
                Log("  the living labyrinths: blinking stones, a turning bridge, a closing room, a ledge spiral, a relay");
            }, 0.3f);

            // ----- the site ---------------------------------------------------
            yield return Step("v157 clean slate, the site, a companion", () =>
            {
                foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                float hi = -10000f;
                for (float x = -12f; x <= 300f; x += 4f) for (float z = -12f; z <= 44f; z += 4f)
                    {
                        float X = O.x + x, Z = O.z + z;
                        float g = ZoneSystem.instance.GetGroundHeight(new Vector3(X, 0f, Z));
                        try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(X, Z)); } catch { }
                        hi = Mathf.Max(hi, g);
                    }
                Y0 = Mathf.Ceil(Mathf.Max(hi, ZoneSystem.instance.m_waterLevel) + 12f);
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
                catch { FefSelfTest145.s_mat = null; }
                Box(P(-8f, -1f, -8f), P(0f, 0f, 0f));
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, P(-6f, 0f, -6f));
                Log("  site at " + FefSelfTest145.V(P(0f, 0f, 0f)) + ", " + (Y0 - hi).ToString("0") + " m over the highest ground");

                string s = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
                E(s.Contains("joins you"), "spawn failed: " + s);
            }, 2f);

            yield return Step("v157 the companion: passive, close follow", () =>
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                var hs = h.Settings; hs.Aggro = HireAggro.Passive; hs.Stay = false; hs.TravelMin = 1f; hs.TravelMax = 3f; h.SaveSettings(hs);
                var hjb = h.Job.Copy(); hjb.Job = HireJob.Follow; h.SaveJob(hjb);
                h.TeleportTo(P(-3f, 0f, -3f));
            }, 1f);

            yield return Step("v157 build the living labyrinths", () =>
            {
                int built = FefSelfTest145.s_built.Count;

                // ----- (a) the blinking run ---------------------------------------
                //   three rows of five stones between two platforms; a walkway
                //   round to the north is the way the leg must not take.
                {
                    Box(P(0f, -1f, 10f), P(8f, 0f, 24f));
                    Box(P(33f, -1f, 10f), P(41f, 0f, 24f));
                    var middle = new List<GameObject>();
                    var zs = new float[] { 11f, 15.5f, 20f };
                    for (int i = 0; i < 5; i++) for (int j = 0; j < 3; j++)
                        {
                            var z = Box(P(10.5f + i * 4.5f, -0.5f, zs[j]), P(12.5f + i * 4.5f, 0f, zs[j] + 2f));
                            if (j == 1) middle.Add(z);
                        }
                    Box(P(2f, -0.5f, 24f), P(4f, 0f, 36f));
                    Box(P(2f, -0.5f, 34f), P(39f, 0f, 36f));
                    Box(P(37f, -0.5f, 24f), P(39f, 0f, 36f));

                    bool shown = true; float next = 3f; int blinks = 0;
                    var l = new FefSelfTest151.Leg
                    {
                        Name = "A) the blinking stones - the middle row comes and goes every 5 s",
                        Start = P(4f, 0f, 16.5f), Goal = P(37f, 0f, 16.5f),
                        Best = 33f, MaxRatio = 1.6f, Floor = Y0 - 0.3f, Timeout = 90f, Teleport = true,
                        MinLeaps = 6,
                        MaxDrop = 2.2f,
                        Tick = (t, hc) =>
                        {
                            if (t < next) return; next += 5f; shown = !shown; blinks++;
                            foreach (var o in middle) if (!Near(hc, o.transform.position, 7.5f) && !Airborne(hc)) o.SetActive(shown);
                            Physics.SyncTransforms();
                        },
                        Done = () => { Log("  the middle row blinked " + blinks + " times"); foreach (var o in middle) o.SetActive(true); Physics.SyncTransforms(); },
                    };
                    l.Never.Add(new FefSelfTest151.Zone("the walkway round", P(1f, -1f, 30f), P(40f, 3f, 37f)));
                    legs.Add(l);
                    Log("  A) the blinking stones: 3 rows of 5, the middle row blinking every 5 s from 3 s");
                }
                // (b) the turning bridge: 14 m over a 12 m chasm, turning between
                //     east-west and north-south; the way round is a floored loop to the north.
                {
                    Box(P(50f, -1f, 10f), P(60f, 0f, 24f));
                    Box(P(72f, -1f, 10f), P(82f, 0f, 24f));
                    var bridge = Box(P(59f, -0.4f, 16f), P(73f, 0f, 18f));
                    var centre = bridge.transform.position;
                    Box(P(54f, -0.5f, 24f), P(56f, 0f, 40f));
                    Box(P(54f, -0.5f, 38f), P(78f, 0f, 40f));
                    Box(P(76f, -0.5f, 24f), P(78f, 0f, 40f));
                    bool along = true; float next = 2f; int turns = 0;
                    var l = new FefSelfTest151.Leg
                    {
                        Name = "B) the turning bridge - a quarter turn every 6 s, worth waiting for",
                        Start = P(52f, 0f, 17f), Goal = P(80f, 0f, 17f),
                        Best = 28f, MaxRatio = 1.5f, Floor = Y0 - 0.3f, Timeout = 60f, Teleport = true, MaxDrop = 2f,
                        Tick = (t, hc) =>
                        {
                            if (t < next) return;
                            if (along && (Near(hc, centre, 9f) || Airborne(hc))) return;
                            next += 6f; along = !along; turns++;
                            bridge.transform.rotation = along ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
                            Physics.SyncTransforms();
                        },
                        Done = () => { Log("  the bridge turned " + turns + " times"); bridge.transform.rotation = Quaternion.identity; Physics.SyncTransforms(); },
                    };
                    l.Must.Add(new FefSelfTest151.Zone("the bridge", P(61f, -1f, 15.5f), P(71f, 3f, 18.5f)));
                    l.Never.Add(new FefSelfTest151.Zone("the way round", P(53f, -1f, 30f), P(79f, 3f, 41f)));
                    legs.Add(l);
                    Log("  B) the turning bridge: 14 m over a 12 m chasm, turning at 2 s and every 6 s; the way round 54 m");
                }
                // (c) the closing room: a 6 x 6 m room at the end of a corridor,
                //     whose doors behind and ahead shut once it is in.
                {
                    Box(P(108f, -1f, 0f), P(150f, 0f, 32f));   // the platform under it
                    // the corridor whose far end opens into it
                    Box(P(110f, 0f, 11.7f), P(122f, 3f, 12f));
                    Box(P(110f, 0f, 18f), P(122f, 3f, 18.3f));
                    Box(P(109.7f, 0f, 11.7f), P(110f, 3f, 18.3f));
                    Box(P(121.7f, 0f, 11.7f), P(122f, 3f, 14.2f));
                    Box(P(121.7f, 0f, 15.8f), P(122f, 3f, 18.3f));
                    Box(P(128f, 0f, 11.7f), P(128.3f, 3f, 14.2f));
                    Box(P(128f, 0f, 15.8f), P(128.3f, 3f, 18.3f));
                    Box(P(122f, 0f, 11.7f), P(128f, 3f, 12f));
                    Box(P(122f, 0f, 18f), P(124.2f, 3f, 18.3f));
                    Box(P(125.8f, 0f, 18f), P(128f, 3f, 18.3f));
                    var gateIn = Box(P(121.7f, 0f, 14.2f), P(122f, 3f, 15.8f));
                    var gateOut = Box(P(128f, 0f, 14.2f), P(128.3f, 3f, 15.8f));
                    // The gates are solid only once the companion is in the room.
                    gateIn.SetActive(false); gateOut.SetActive(false);

                    bool shut = false; float shutAt = -1f;
                    var l = new FefSelfTest151.Leg
                    {
                        Name = "C) the closing room - the doors behind and ahead shut once it's in",
                        Start = P(112f, 0f, 15f), Goal = P(146f, 0f, 15f),
                        Best = 40f, MaxRatio = 1.6f, Floor = Y0 - 0.3f, Timeout = 60f, Teleport = true, MaxDrop = 1f,
                        Tick = (t, hc) =>
                        {
                            if (shut || hc == null) return;
                            var p = hc.transform.position;
                            if (p.x > O.x + 122f + 0.6f && p.x < O.x + 128f - 0.6f && p.z > O.z + 12f + 0.6f && p.z < O.z + 18f - 0.6f)
                            { shut = true; shutAt = t; gateIn.SetActive(true); gateOut.SetActive(true); Physics.SyncTransforms(); }
                        },
                        Done = () => { Log("  the doors " + (shut ? "shut at " + shutAt.ToString("0.0") + " s" : "never shut (it never got into the room)")); gateIn.SetActive(false); gateOut.SetActive(false); Physics.SyncTransforms(); },
                    };
                    // The north door, the door a plan through the room must cross.
                    l.Must.Add(new FefSelfTest151.Zone("the north door", P(124.2f, -1f, 17.5f), P(125.8f, 3f, 19f)));
                    legs.Add(l);
                    Log("  C) the closing room: a 6 x 6 m room at the end of a corridor, the north door the only one left once it's in");
                }

                // ----- (d) the ledge spiral: a stair round a pillar to its top.
                {
                    Box(P(158f, -1f, 0f), P(184f, 0f, 26f));  // the platform
                    Box(P(169f, 0f, 11f), P(173f, 5.4f, 15f));
                    Box(P(167.4f, 0.59999996f, 9.4f), P(174.6f, 0.9f, 11f));
                    Box(P(173f, 1.5f, 9.4f), P(174.6f, 1.8f, 16.6f));
                    Box(P(167.4f, 2.4f, 15f), P(174.6f, 2.7f, 16.6f));
                    Box(P(167.4f, 3.3f, 9.4f), P(169f, 3.6f, 16.6f));
                    Box(P(169f, 4.2f, 9.4f), P(172.4f, 4.5f, 11f));
                    var l = new FefSelfTest151.Leg
                    {
                        Name = "D) the ledge spiral - five 0.9 m ledges round a pillar to its top",
                        Start = P(162f, 0f, 8f), Goal = P(172.5f, 5.4f, 14.5f),
                        Best = 34f, MaxRatio = 1.6f, Floor = Y0, Timeout = 70f, Teleport = true,
                        MaxDrop = 1.6f, ArriveDy = 0.5f,
                    };
                    l.Must.Add(new FefSelfTest151.Zone("the north ledge", P(167.4f, 2.5f, 15f), P(174.6f, 5f, 16.6f)));
                    l.Must.Add(new FefSelfTest151.Zone("the top", P(169f, 5.2f, 11f), P(173f, 8f, 15f)));
                    legs.Add(l);
                    Log("  D) the ledge spiral: ledges " + 1.6f.ToString("0.0") + " m wide at 0.9, 1.8, 2.7, 3.6, 4.5 m, the top at 5.4 m");
                }

                // (e) the relay: leap, ledge, drop, beam over a void, leap down.
                {
                    Box(P(190f, -1f, 10f), P(204f, 0f, 20f));
                    Box(P(206.5f, -1f, 10f), P(220f, 0f, 20f));
                    Box(P(220f, -1f, 10f), P(236f, 0.9f, 20f));
                    Box(P(236f, -3f, 10f), P(250f, -1.1f, 20f));
                    Box(P(250f, -1.4f, 14.7f), P(260f, -1.1f, 15.3f));
                    Box(P(260f, -3f, 10f), P(266f, -1.1f, 20f));
                    Box(P(268.5f, -3f, 10f), P(290f, -2.6f, 20f));
                    var l = new FefSelfTest151.Leg
                    {
                        Name = "E) the relay (stretch) - leap, ledge, drop, beam, leap down",
                        Start = P(192f, 0f, 15f), Goal = P(286f, -2.6f, 15f),
                        Best = 94f, MaxRatio = 1.35f, Floor = Y0 - 3.2f, Timeout = 90f, Teleport = true,
                        MinLeaps = 2, MaxDrop = 3.2f,
                    };
                    l.Must.Add(new FefSelfTest151.Zone("the beam", P(251f, -2f, 14f), P(259f, 1f, 16f)));
                    legs.Add(l);
                    Log("  E) the relay: 94 m - a 2.5 m leap, a 0.9 m ledge, a 2 m drop, a 0.6 m beam 10 m long, a 2.5 m leap down 1.5 m");
                }

                // Every leg's plan once.
                Physics.SyncTransforms();
                foreach (var l in legs) Log("    plan " + l.Name.Substring(0, 2) + " " + FefCompanionNav.ProbePlan(h, l.Start, l.Goal));
                Log("  " + (FefSelfTest145.s_built.Count - built) + " boxes, " + legs.Count + " legs, " + legs.Sum(x => x.Best).ToString("0") + " m of best ways");
            }, 2f);

            score = new FefSelfTest151.Score();
            foreach (object x in FefSelfTest151.RunLegs("v157", player, () => h, legs, V, Step, Log, score)) yield return x;

            yield return Step("v157 score and cleanup", () =>
            {
                Log("  living labyrinths: " + score.Passed + " of " + score.Ran + " legs solved the best way; walked " + score.Walked.ToString("0") + " m, " + score.Time.ToString("0") + " s on the legs it finished");
                foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                var back = new Vector3(-11f, 0f, -10f);
                back.y = FefSelfTest145.SafeY(back);
                player.TeleportTo(back, Quaternion.identity, true);
            }, 2f);
        }
    }
}
#endif
