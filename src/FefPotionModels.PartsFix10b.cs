/*
 * Builds potion-reagent meshes on a GearMesh, chosen by a string id. PotionPartsFix10b and
 * PotionPartsFix10c each switch on the id. Strand and heart cases fill a LockSpec or HeartSpec
 * through the Lock or Heart factory, set optional fields, and pass it to LockBuild or HeartBuild.
 * Serpent, FeatherStalk and HeartwoodLog build their single shapes straight from their arguments.
 * An id that neither switch lists falls from 10b to 10c and then to PotionPartsFix10d, and every
 * listed case returns true after calling the mesh's Path, Tube, Ball, Torus, Ellipsoid or Box (or
 * PathTip).
 */
namespace FairyRace
{
    // Potion reagent models: strand locks, serpent, feather stalk, hearts and the heartwood log.
    public static partial class FefPotionModels
    {
        /// <summary>Strand "locks" (fan / braid): control splines around the gather pose,
        /// tube per strand tapering toward its free tip.</summary>
        private static void LockBuild(GearMesh m, LockSpec s)
        {
            // Strands alternate between ma and mb by index parity: even j gets Body, odd j gets
            // Body2. mtip is used only when TipFrac is positive and is the only material given
            // emission, from TipGlow.
            GearMat ma = new GearMat(s.Body, 0f, s.Smooth, 0f);
            GearMat mb = new GearMat(s.Body2, 0f, s.Smooth, 0f);
            GearMat mtip = new GearMat(s.Tip, 0f, 0.4f, s.TipGlow);
            // Each strand is sampled at NSEG + 1 = 27 points, from u = 0 at the gather end to u =
            // 1 at the free tip.
            int NSEG = 26;
            for (int j = 0; j < s.N; j++)
            {
                System.Collections.Generic.List<UnityEngine.Vector3> pts = new System.Collections.Generic.List<UnityEngine.Vector3>();
                for (int i = 0; i <= NSEG; i++)
                {
                    float u = (float)i / NSEG;
                    // LockC gives the shared centreline point for u. The braid or fan offsets
                    // below are added in y and z, and the fan case also nudges x.
                    UnityEngine.Vector3 gather = LockC(s, u);
                    float y, z;
                    if (s.Braid)
                    { // strands twist round each other while pinched
                        // Each strand circles at radius 1.1·Rad around a centre lifted 1.6·Rad and
                        // completes Turns revolutions over u. Phases are spread evenly: for N = 3
                        // the offsets are 0, 2.09 and 4.19 rad.
                        float ang = u * s.Turns * 6.28318f + j * 6.28318f / s.N; y = UnityEngine.Mathf.Cos(ang) * (s.Rad * 1.1f) + s.Rad * 1.6f; z = UnityEngine.Mathf.Sin(ang) * (s.Rad * 1.1f);
                    }
                    else
                    { // fan: strands splay out from the head, with a waviness ornament
                        // lat spreads strands symmetrically over −0.5..0.5. For N = 12, j = 0
                        // gives −5.5/11 = −0.5 and j = 11 gives +0.5. Max(1, N − 1) keeps N = 1
                        // from dividing by zero, and lat is then 0.
                        float lat = (j - (s.N - 1) * .5f) / UnityEngine.Mathf.Max(1f, s.N - 1);
                        // The spread grows with u², from 0.15·Fan at the grip to the full Fan at
                        // the tip, so strands stay bunched near the head.
                        float fan = (0.15f + 0.85f * u * u) * s.Fan;
                        // The height gets a per-strand random lift that grows with u. z adds the
                        // sideways fan plus a sine ripple of amplitude Wob·u, whose frequency
                        // varies per strand with its seed.
                        y = s.Rad * 1.5f + (Hs(s.Seed + j * 3) - .5f) * s.Rad * 2f * u; z = lat * fan + UnityEngine.Mathf.Sin(u * 9f * (.7f + Hs(s.Seed + j)) + j) * s.Wob * u;
                        gather.x += (Hs(s.Seed + j * 7) - .5f) * s.L * 0.12f * u; // free tips flare apart
                    }
                    pts.Add(gather + new UnityEngine.Vector3(0f, y, z));
                }
                // Radius tapers from thick0 to thick0·Taper along u^1.6, so most thinning is near
                // the tip. For the ember braid, thick0 = 0.0065·0.95 ≈ 0.0062. It is about 0.0053
                // at u = 0.5 (0.5^1.6 ≈ 0.33) and 0.0034 at u = 1.
                float thick0 = s.Rad * (s.Braid ? .95f : 1f);
                System.Func<float, float> rad = u => UnityEngine.Mathf.Lerp(thick0, thick0 * s.Taper, UnityEngine.Mathf.Pow(u, 1.6f));
                // With a positive TipFrac the strand goes to PathTip with 1 − TipFrac (0.84 for
                // the ember braid) and the tip material. Otherwise the whole strand is one path in
                // its body material.
                if (s.TipFrac > 0) PathTip(m, pts, rad, j % 2 == 0 ? ma : mb, mtip, 1f - s.TipFrac, 6);
                else m.Path(pts, rad, j % 2 == 0 ? ma : mb, 6);
            }
            // Lock() defaults Band to Color.clear, whose alpha is 0, so the collar is built only
            // when a case assigns a visible Band. ZombieSinew never does.
            if (s.Band.a > 0f)
            {   // the wax/seal band round the grip bundle
                // The collar sits at u = 0.1 near the grip, at the same 1.5·Rad lift the strands
                // use.
                UnityEngine.Vector3 bc = LockC(s, 0.1f) + new UnityEngine.Vector3(0f, s.Rad * 1.5f, 0f);
                // Ring radius is 2.4·Rad for a braid. A fan's ring widens with Fan: IncubusLock
                // gives 0.06·0.2 + 0.0032·3 = 0.0216.
                float rr = s.Braid ? s.Rad * 2.4f : s.Fan * 0.2f + s.Rad * 3f;
                m.Torus(bc, UnityEngine.Vector3.right, rr, s.Rad * 0.9f, new GearMat(s.Band, 0.3f, 0.35f, 0f), 16, 6);
                // A second ring 1.8·Rad further along +x makes the collar double.
                m.Torus(bc + UnityEngine.Vector3.right * s.Rad * 1.8f, UnityEngine.Vector3.right, rr, s.Rad * 0.9f, new GearMat(s.Band, 0.3f, 0.35f, 0f), 16, 6);
            }
        }

        /// <summary>
        /// Fills the common LockSpec fields. Tip and Band start transparent, Wob starts at 0.002
        /// and Turns at 4, so a case only overrides what differs.
        /// </summary>
        private static LockSpec Lock(float L, int n, float rad, float wave, float fan, float taper, UnityEngine.Color body, UnityEngine.Color body2, float smooth, int seed) =>
            new LockSpec { L = L, N = n, Rad = rad, Wave = wave, Fan = fan, Taper = taper, Body = body, Body2 = body2, Smooth = smooth, Seed = seed, Tip = UnityEngine.Color.clear, Band = UnityEngine.Color.clear, Wob = .002f, Turns = 4f };

        /// <summary>Medusa's serpentine lock: a sinuous snake body in scaled segments,
        /// with head, eyes and forked tongue.</summary>
        private static void Serpent(GearMesh m, float L, float R, UnityEngine.Color a, UnityEngine.Color b, UnityEngine.Color eye, int seed)
        {
            // The spine has 31 points along x from −L/2 to +L/2, at height 0.9·R. It swings in z
            // by a sine whose phase is shifted by seed.
            System.Collections.Generic.List<UnityEngine.Vector3> sp = new System.Collections.Generic.List<UnityEngine.Vector3>();
            int SN = 30;
            for (int i = 0; i <= SN; i++)
            { float t = (float)i / SN; sp.Add(new UnityEngine.Vector3(L * (t - 0.5f), R * .9f, L * .16f * UnityEngine.Mathf.Sin(t * 7.5f + seed))); }
            // This is the thickness over the whole body. At u = 0 the tail is 0.18·R. At u = 0.3,
            // min(1, 0.48)^0.7 ≈ 0.60, giving about 0.67·R. From u = 0.625 on it is the full R,
            // and the last 7% drops to 0.85·R as a neck before the head.
            System.Func<float, float> rad = u => R * UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Lerp(.18f, 1f, UnityEngine.Mathf.Pow(UnityEngine.Mathf.Min(1f, u * 1.6f), .7f))) * (u > .93f ? .85f : 1f);
            // There are ten segments of per = 3 spans each, and the last segment is forced to end
            // at SN.
            int parts = 10, per = SN / parts;
            for (int p = 0; p < parts; p++)
            {
                // Ranges include i1, so neighbouring segments share an end point and join without
                // gaps. i0f and i1f are the values captured by the radius lambda.
                int i0 = p * per, i1 = p == parts - 1 ? SN : (p + 1) * per; int i0f = i0, i1f = i1;
                System.Collections.Generic.List<UnityEngine.Vector3> seg = sp.GetRange(i0, i1 - i0 + 1);
                GearMat mm = new GearMat(p % 2 == 0 ? a : b, 0f, .55f, 0f, "scale");
                // The segment's local u is mapped back to its global spine position, so the taper
                // carries across joins instead of restarting in each segment.
                m.Path(seg, new System.Func<float, float>(u => rad(UnityEngine.Mathf.Lerp(i0f, i1f, u) / SN)), mm, 8);
            }
            // The head direction comes from the last two spans (SN − 2 to SN), and sd is the
            // horizontal side axis. Both orient the head, eyes and tongue.
            UnityEngine.Vector3 head = sp[SN], hd = (sp[SN] - sp[SN - 2]).normalized;
            UnityEngine.Vector3 sd = UnityEngine.Vector3.Cross(hd, UnityEngine.Vector3.up).normalized;
            GearMat hm = new GearMat(a, 0, .6f, 0, "scale");
            // The head is centred one R ahead of the spine end: 1.9·R long along hd, 1.35·R wide
            // and 0.8·R tall.
            m.Ellipsoid(head + hd * R * 1f, hd * R * 1.9f, UnityEngine.Vector3.up * R * .8f, sd * R * 1.35f, hm, 14);
            // s = −1 and +1 place one emissive eye on each side, 0.85·R out.
            for (int s = -1; s <= 1; s += 2) m.Ball(head + hd * R * 1.5f + sd * s * R * .85f + UnityEngine.Vector3.up * R * .4f, R * .28f, new GearMat(eye, 0, .8f, .8f), 8);
            UnityEngine.Vector3 fr = head + hd * R * 2.7f + UnityEngine.Vector3.up * R * .1f;
            GearMat fm = new GearMat(Cc(.8f, .1f, .15f), 0, .4f, 0);
            // A straight tongue stem 2.2·R long, then two thinner prongs splaying 0.8·R to each
            // side.
            m.Tube(fr, fr + hd * R * 2.2f, .0012f, .0009f, fm, 5); for (int s = -1; s <= 1; s += 2) m.Tube(fr + hd * R * 2.2f, fr + hd * R * 3.4f + sd * s * R * .8f, .0009f, .0004f, fm, 5);
        }

        /// <summary>A foliate feather lock: spine + paired barbs along its length
        /// (Rust Monster's antenna key).</summary>
        private static void FeatherStalk(GearMesh m, float L, UnityEngine.Color stalk, UnityEngine.Color barb, UnityEngine.Color barb2, int nodes, float blen)
        {
            // The stalk has 21 points over x from −L/2 to L/2, bowed in z by 0.12·L·sin(2.2t), and
            // tapers from 0.0036 to 0.0009.
            System.Collections.Generic.List<UnityEngine.Vector3> sp = new System.Collections.Generic.List<UnityEngine.Vector3>();
            for (int i = 0; i <= 20; i++) { float t = i / 20f; sp.Add(new UnityEngine.Vector3(L * (t - .5f), .004f, L * .12f * UnityEngine.Mathf.Sin(t * 2.2f))); }
            m.Path(sp, u => UnityEngine.Mathf.Lerp(.0036f, .0009f, u), new GearMat(stalk, 0f, .4f, 0f), 7);
            // Barbs sit at k = 1..nodes−1, so nodes = 15 gives 14 pairs and none at the two ends.
            for (int k = 1; k < nodes; k++)
            {
                float t = k / (float)nodes;
                // pr repeats the stalk's curve formula, so each barb root lies on the stalk.
                UnityEngine.Vector3 pr = new UnityEngine.Vector3(L * (t - .5f), .004f, L * .12f * UnityEngine.Mathf.Sin(t * 2.2f));
                // tg is the curve's derivative, normalised: dx/dt = L and dz/dt =
                // 0.12·L·2.2·cos(2.2t).
                UnityEngine.Vector3 tg = new UnityEngine.Vector3(L, 0f, L * .12f * 2.2f * UnityEngine.Mathf.Cos(t * 2.2f)).normalized;
                UnityEngine.Vector3 sd = UnityEngine.Vector3.Cross(tg, UnityEngine.Vector3.up).normalized;
                // Barb length peaks mid-stalk and never reaches zero. With blen = 0.04, t = 0
                // gives 0.006. The peak, where t^0.7 = 0.5 (t ≈ 0.37), gives 0.04·1.05 + 0.006 =
                // 0.048.
                float vary = blen * UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * UnityEngine.Mathf.Pow(t, .7f)) * 1.05f + blen * .15f;
                for (int s = -1; s <= 1; s += 2)
                {
                    // Each barb is three points: the root, a midpoint bent more sideways and
                    // raised 1 mm, and a tip swept forward along tg.
                    UnityEngine.Vector3 tip2 = pr + (sd * s * .9f + tg * .55f).normalized * vary;
                    UnityEngine.Vector3 mid = pr + (sd * s + tg * .3f).normalized * vary * .5f + UnityEngine.Vector3.up * .001f;
                    // Colour follows (k + side) parity, so the two barbs of a node differ and the
                    // pattern swaps at each node.
                    m.Path(new[] { pr, mid, tip2 }, u => UnityEngine.Mathf.Lerp(.0022f, .0006f, u),
                        new GearMat((k + (s > 0 ? 1 : 0)) % 2 == 0 ? barb : barb2, 0f, .3f, 0f), 4);
                }
            }
        }

        /// <summary>
        /// Returns true when it built the part for id. Any other id is passed to PotionPartsFix10c,
        /// whose result is returned.
        /// </summary>
        private static bool PotionPartsFix10b(GearMesh m, string id)
        {
            switch (id)
            {   // ---- fire giant ember braid, 3 strands ----
                case "FireGiantEmberBraid":
                    { LockSpec g = Lock(.2f, 3, .0065f, .012f, 0f, .55f, Cc(.12f, .1f, .1f), Cc(.2f, .12f, .08f), .2f, 2);
                        // Ember braid: five twists, TipFrac 0.16 with an orange tip colour, and
                        // TipGlow 1.2.
                        g.Braid = true; g.Turns = 5f; g.TipFrac = .16f; g.Tip = Cc(1f, .45f, .08f); g.TipGlow = 1.2f;
                        g.Band = Cc(.3f, .3f, .32f); LockBuild(m, g); return true; }
                // ---- incubus fan, 12 strands ----
                case "IncubusLock":
                    { LockSpec g = Lock(.2f, 12, .0032f, .01f, .06f, .25f, Cc(.05f, .04f, .06f), Cc(.14f, .1f, .16f), .95f, 5);
                        // IncubusLock stays a plain fan with no TipFrac, and it doubles the
                        // default ripple.
                        g.Band = Cc(.65f, .08f, .14f); g.Wob = .004f; LockBuild(m, g); return true; }
                // ---- wereboar bristle fan, 7 strands ----
                case "WereboarBristle":
                    { LockSpec g = Lock(.13f, 7, .0028f, .0015f, .05f, .45f, Cc(.08f, .07f, .06f), Cc(.2f, .16f, .11f), .3f, 9);
                        // Wereboar: pale tips at TipFrac 0.28, a collar, and a very small ripple.
                        g.TipFrac = .28f; g.Tip = Cc(.78f, .68f, .5f); g.Band = Cc(.6f, .5f, .3f); g.Wob = .0004f; LockBuild(m, g); return true; }
                // ---- zombie braid of three sinews with two knots ----
                case "ZombieSinew":
                    { LockSpec from = Lock(.19f, 3, .0036f, StrapThickF78, 0f, .8f, Cc(.5f, .52f, .5f), Cc(.4f, .42f, .4f), .15f, 3);
                        // Nine turns give a tight three-sinew braid. No Band is set, so no collar
                        // is built.
                        from.Braid = true; from.Turns = 9f; LockBuild(m, from);
                        // The two knots sit on the centreline at u = 0.35 and u = 0.7, lifted 6
                        // mm.
                        m.Ball(LockC(from, 0.35f) + new UnityEngine.Vector3(0, 0.006f, 0), 0.0075f, new GearMat(Cc(.46f, .48f, .46f), 0f, .15f, 0f), 8);
                        m.Ball(LockC(from, 0.7f) + new UnityEngine.Vector3(0, 0.006f, 0), 0.007f, new GearMat(Cc(.46f, .48f, .46f), 0f, .15f, 0f), 8);
                        return true; }
                // ---- Medusa: serpentine lock ----
                case "MedusaSerpentLock": Serpent(m, .2f, .011f, Cc(.22f, .45f, .2f), Cc(.4f, .55f, .22f), Cc(.95f, .8f, 0.15f), 2); return true;
                // ---- Rust Monster feather antenna ----
                case "RustMonsterAntenna": FeatherStalk(m, .2f, Cc(.25f, .14f, .1f), Cc(.72f, .36f, .13f), Cc(.55f, .24f, .1f), 15, .04f); return true;
                default: return PotionPartsFix10c(m, id);
            }
        }

        // ============================================================ HEART primitive builder
        private static UnityEngine.Vector3 Surf(UnityEngine.Vector3 c, UnityEngine.Vector3 ax, UnityEngine.Vector3 ay, UnityEngine.Vector3 az, float th, float ph, float k = 1f) =>
            c + (ax * UnityEngine.Mathf.Cos(ph) * UnityEngine.Mathf.Cos(th) + ay * UnityEngine.Mathf.Sin(ph) + az * UnityEngine.Mathf.Cos(ph) * UnityEngine.Mathf.Sin(th)) * k;

        /// <summary>
        /// Builds two lobes with veins and warts, a three-part root, two upper chambers, a rising
        /// vessel and three arteries with cut caps. The Stitch, Scar, Electrodes and Bands flags
        /// then add extras. S scales most sizes, but a few wire and cap radii are fixed.
        /// </summary>
        private static void HeartBuild(GearMesh m, HeartSpec s)
        {
            // bot = 0.36·S lifts the lobe centres, and most heights below are multiples of bot.
            float S = s.S; float bot = 0.36f * S;
            // Skin materials glow at 40% of Glow, while veins get the full Glow.
            GearMat ma = new GearMat(s.Skin, s.Metal, s.Smooth, s.Glow * .4f);
            GearMat mb = new GearMat(s.Skin2, s.Metal, s.Smooth, s.Glow * .4f);
            GearMat mVein = new GearMat(s.Vein, 0f, .45f, s.Glow);
            GearMat mCut = new GearMat(s.Cut, 0f, .2f, 0f);
            // the two folded lobes + warts
            foreach (var lobe in new[] { (new UnityEngine.Vector3(.04f, 0f, .13f), ma, .9f), (new UnityEngine.Vector3(.04f, -.03f, -.13f), mb, .82f) })
            {
                // Lobe offsets are in units of S. The front lobe (z = +0.13) uses ma at scale 0.9.
                // The back lobe sits slightly lower and uses mb at 0.82.
                UnityEngine.Vector3 c = new UnityEngine.Vector3(lobe.Item1.x * S, bot + lobe.Item1.y * S, lobe.Item1.z * S);
                UnityEngine.Vector3 ax = UnityEngine.Vector3.right * S * .52f * lobe.Item3, ay = UnityEngine.Vector3.up * S * .4f * lobe.Item3, az = UnityEngine.Vector3.forward * S * .27f;
                m.Ellipsoid(c, ax, ay, az, lobe.Item2, 20, -UnityEngine.Mathf.PI / 2, UnityEngine.Mathf.PI / 2, 12);
                // Surf returns the point on this ellipsoid at azimuth th (from ax toward az) and
                // elevation ph (toward ay), scaled by k about c. For example, th = 0, ph = 0, k =
                // 1 gives c + ax.
                for (int v = 0; v < s.Veins; v++)
                {   // a vein tracing down the surface (a small arc along the curve)
                    System.Collections.Generic.List<UnityEngine.Vector3> arc = new System.Collections.Generic.List<UnityEngine.Vector3>();
                    // x0 is the vein's elevation. Veins step upward by 0.3/Veins, and the back
                    // lobe adds 0.1: Veins = 3, v = 1 on the front lobe gives 0.55 + 0.1 = 0.65.
                    float x0 = .55f + .3f * v / UnityEngine.Mathf.Max(1, s.Veins) + (lobe.Item1.z > 0 ? 0f : .1f);
                    // Each vein sweeps azimuth from 3 to 0.3 rad with a small wobble in elevation,
                    // at k = 1.012 so it lies just outside the skin.
                    for (int i = 0; i <= 10; i++) arc.Add(Surf(c, ax, ay, az, UnityEngine.Mathf.Lerp(3f, .3f, i / 10f) + .15f * UnityEngine.Mathf.Sin(i * 1.3f + v) * 0f, x0 + .12f * UnityEngine.Mathf.Sin(i * .9f + v * 2f), 1.012f));
                    // The radius scales by S / 0.085, giving exactly 0.0032 → 0.0014 when S =
                    // 0.085.
                    m.Path(arc, u => UnityEngine.Mathf.Lerp(.0032f, .0014f, u) * (S / .085f), mVein, 5);
                }
                // Wart seeds add (int)(z·10), which is +1 for the front lobe and −1 for the back,
                // so the lobes get different layouts. Each wart's radius falls between 0.028·S and
                // 0.053·S.
                for (int w = 0; w < s.Warts; w++)
                    m.Ball(Surf(c, ax, ay, az, UnityEngine.Mathf.Lerp(3f, .3f, Hs(s.Seed + w * 7 + (int)(lobe.Item1.z * 10))), UnityEngine.Mathf.Lerp(-.2f, 1.2f, Hs(s.Seed + w * 3)), 1f), S * (.028f + .025f * Hs(s.Seed + w)), mb, 8);
            }
            // septal shadow + ventricular root
            m.Ellipsoid(new UnityEngine.Vector3(-.34f * S, bot * .9f, 0f), UnityEngine.Vector3.right * S * .3f, UnityEngine.Vector3.up * S * .33f, UnityEngine.Vector3.forward * S * .34f, ma, 16);
            // With the ellipsoid above, this forms three shrinking ellipsoids. They step from x =
            // −0.34·S to −0.7·S and from 0.9·bot down to 0.6·bot, making the tapering root.
            m.Ellipsoid(new UnityEngine.Vector3(-.52f * S, bot * .75f, 0f), UnityEngine.Vector3.right * S * .26f, UnityEngine.Vector3.up * S * .24f, UnityEngine.Vector3.forward * S * .23f, ma, 16);
            m.Ellipsoid(new UnityEngine.Vector3(-.7f * S, bot * .6f, 0f), UnityEngine.Vector3.right * S * .2f, UnityEngine.Vector3.up * S * .15f, UnityEngine.Vector3.forward * S * .13f, ma, 14);
            // the two upper chambers
            foreach (UnityEngine.Vector3 v2 in new[] { new UnityEngine.Vector3(.24f * S, bot * 1.55f, -.15f * S), new UnityEngine.Vector3(.24f * S, bot * 1.55f, .15f * S) })
                m.Ellipsoid(v2, UnityEngine.Vector3.right * S * .16f, UnityEngine.Vector3.up * S * .15f, UnityEngine.Vector3.forward * S * .17f, v2.z > 0 ? ma : mb, 12);
            GearMat mVess = new GearMat(UnityEngine.Color.Lerp(s.Skin, s.Vein, .5f), s.Metal, s.Smooth * .8f, 0f);
            System.Collections.Generic.List<UnityEngine.Vector3> vp = new System.Collections.Generic.List<UnityEngine.Vector3>();
            // The vessel rises from 1.9·bot by 0.34·S, curving in x and leaning toward −z. Its
            // radius narrows from 0.085·S to 0.07·S, and its colour is halfway from skin to vein.
            for (int i = 0; i <= 10; i++) { float t = i / 10f; vp.Add(new UnityEngine.Vector3((.12f + .2f * UnityEngine.Mathf.Sin(t * 2.4f)) * S, bot * 1.9f + S * .34f * t, S * (.02f - .1f * t))); }
            m.Path(vp, u => S * UnityEngine.Mathf.Lerp(.085f, .07f, u), mVess, 10, false);
            // A 1.2 mm tube in the cut colour caps the vessel's last point, aimed along the final
            // span.
            UnityEngine.Vector3 bore = vp[vp.Count - 1];
            m.Tube(bore, bore + (vp[10] - vp[9]).normalized * .0012f, S * .07f, S * .07f, mCut, 10);
            // the pulmonary arteries forking high from both lobes
            foreach (var pa in new[] { (new UnityEngine.Vector3(.28f, 1.9f, .18f), new UnityEngine.Vector3(.52f, 2.6f, .26f), .06f), (new UnityEngine.Vector3(.3f, 1.8f, -.18f), new UnityEngine.Vector3(.56f, 1.6f, -.34f), .07f), (new UnityEngine.Vector3(.12f, 1.9f, .1f), new UnityEngine.Vector3(.1f, 2.7f, .2f), .055f) })
            {
                // Each tuple holds a start, an end and a radius fraction. x and z are in units of
                // S, and y is in multiples of 0.9·bot. Each artery narrows to 82% and gets the
                // same cut cap.
                UnityEngine.Vector3 q = new UnityEngine.Vector3(pa.Item1.x * S, bot * pa.Item1.y * .9f, pa.Item1.z * S), q2 = new UnityEngine.Vector3(pa.Item2.x * S, bot * pa.Item2.y * .9f, pa.Item2.z * S);
                m.Tube(q, q2, S * pa.Item3, S * pa.Item3 * .82f, mVess, 10, false);
                m.Tube(q2, q2 + (q2 - q).normalized * .0012f, S * pa.Item3 * .82f, S * pa.Item3 * .82f, mCut, 10);
            }
            if (s.Stitch)
            {   // rows of black surgical stitches along the ventricular fold
                GearMat mSt = new GearMat(Cc(.12f, .1f, .1f), 0f, .3f, 0f);
                // These reuse the front lobe's semi-axes at scale 1, about a centre offset −0.06·S
                // in x from that lobe's centre.
                UnityEngine.Vector3 ax = UnityEngine.Vector3.right * S * .52f, ay = UnityEngine.Vector3.up * S * .4f, az = UnityEngine.Vector3.forward * S * .27f;
                System.Collections.Generic.List<UnityEngine.Vector3> st = new System.Collections.Generic.List<UnityEngine.Vector3>();
                // The seam runs at elevation 0.95 across azimuth 2.7 → 0.5, lifted to 1.015.
                for (int i = 0; i <= 12; i++) st.Add(Surf(new UnityEngine.Vector3(-.02f * S, bot, .13f * S), ax, ay, az, UnityEngine.Mathf.Lerp(2.7f, .5f, i / 12f), .95f, 1.015f));
                m.Path(st, u => .0011f, mSt, 4);
                // Eleven cross stitches (i = 1..11) span elevation 0.67 to 1.15 across the seam,
                // at 1.018 so they sit above it.
                for (int i = 1; i < 12; i++)
                {
                    UnityEngine.Vector3 pL = Surf(new UnityEngine.Vector3(-.02f * S, bot, .13f * S), ax, ay, az, UnityEngine.Mathf.Lerp(2.7f, .5f, i / 12f), .67f, 1.018f), pR = Surf(new UnityEngine.Vector3(-.02f * S, bot, .13f * S), ax, ay, az, UnityEngine.Mathf.Lerp(2.7f, .5f, i / 12f), 1.15f, 1.018f);
                    m.Tube(pL, pR, .0011f, .0011f, mSt, 4);
                }
            }
            if (s.Scar)
            {   // a healed bite scar: pale bracelet round the left fold
                GearMat mSc = new GearMat(s.Extra, 0f, .35f, 0f);
                UnityEngine.Vector3 c = new UnityEngine.Vector3(-.02f * S, bot, .13f * S), ax = UnityEngine.Vector3.right * S * .52f, ay = UnityEngine.Vector3.up * S * .4f, az = UnityEngine.Vector3.forward * S * .27f;
                System.Collections.Generic.List<UnityEngine.Vector3> arc = new System.Collections.Generic.List<UnityEngine.Vector3>();
                for (int i = 0; i <= 10; i++) arc.Add(Surf(c, ax, ay, az, UnityEngine.Mathf.Lerp(2.5f, .9f, i / 10f), 1f, 1.01f));
                // The scar uses the stitches' surface frame, sweeping azimuth 2.5 → 0.9 at
                // elevation 1. Its thickness is about 0.0012 at the start, peaks at 0.0034 near u
                // ≈ 0.44 and falls to about 0.00004 at the end.
                m.Path(arc, u => .0028f * UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * u + .2f) + .0006f, mSc, 6);
            }
            if (s.Electrodes)
            {   // two electrode studs on brass risers with the voltaic frog-leg line
                GearMat mEl = new GearMat(Cc(.7f, .5f, .2f), .85f, .55f, 0f);
                // The electrodes stand at 1.9·bot, at z = +0.14·S and −0.1·S.
                UnityEngine.Vector3 ea = new UnityEngine.Vector3(.05f * S, bot * 1.9f, .14f * S), eb = new UnityEngine.Vector3(.05f * S, bot * 1.9f, -.1f * S);
                // Each post has a 0.2·S riser, a ball cap at 0.22·S and a collar ring at 0.05·S.
                foreach (UnityEngine.Vector3 e in new[] { ea, eb })
                { m.Tube(e, e + UnityEngine.Vector3.up * S * .2f, S * .04f, S * .04f, mEl, 10); m.Ball(e + UnityEngine.Vector3.up * S * .22f, S * .055f, mEl, 10); m.Torus(e + UnityEngine.Vector3.up * S * .05f, UnityEngine.Vector3.up, S * .05f, S * .012f, mEl, 12, 5); }
                System.Collections.Generic.List<UnityEngine.Vector3> wire = new System.Collections.Generic.List<UnityEngine.Vector3>();
                // The wire links the two cap heights, arching up to 0.1·S at the middle.
                // Alternating +4 mm and −3 mm offsets make it zigzag, and its material emits at 2.
                for (int i = 0; i <= 8; i++) { float t = i / 8f; wire.Add(UnityEngine.Vector3.Lerp(ea, eb, t) + UnityEngine.Vector3.up * (S * .22f + UnityEngine.Mathf.Sin(t * UnityEngine.Mathf.PI) * S * .1f + (i % 2 == 0 ? .004f : -.003f))); }
                m.Path(wire, u => .0012f, new GearMat(Cc(.7f, .9f, 1f), 0f, .4f, 2f), 5);
            }
            if (s.Bands)
            {   // two rubber constriction bands (each with the raised dots)
                // The band material is skin darkened halfway toward black.
                GearMat mRb = new GearMat(UnityEngine.Color.Lerp(s.Skin, UnityEngine.Color.black, .5f), .7f, .5f, 0f);
                foreach (float bx in new[] { -.12f, .1f })
                {
                    // Each band is a ring of radius 0.4·S around the x axis, at x = −0.12·S or
                    // +0.1·S.
                    m.Torus(new UnityEngine.Vector3(bx * S, bot, 0f), UnityEngine.Vector3.right, S * .4f, S * .022f, mRb, 24, 6);
                    // Eight dots spaced 0.785 rad (about π/4) apart lie on the same 0.4·S circle.
                    for (int i = 0; i < 8; i++)
                    { float a = i * .785f; m.Ball(new UnityEngine.Vector3(bx * S, bot + UnityEngine.Mathf.Cos(a) * S * .4f, UnityEngine.Mathf.Sin(a) * S * .4f), S * .03f, mRb, 6); }
                }
                // Glow is floored at 0.1, so the plate still emits on specs with Glow 0.
                m.Box(new UnityEngine.Vector3(-.3f * S, bot * 1.65f, 0f), new UnityEngine.Vector3(S * .05f, S * .012f, S * .18f), new GearMat(Cc(1f, .55f, .1f), 0f, .3f, UnityEngine.Mathf.Max(.1f, s.Glow)));
            }
        }

        /// <summary>
        /// The Stitch, Scar, Electrodes and Bands flags are not set here, so each case turns on its
        /// own. Extra starts white and serves as the scar colour.
        /// </summary>
        private static HeartSpec Heart(float S, UnityEngine.Color skin, UnityEngine.Color skin2, UnityEngine.Color vein, UnityEngine.Color cut, float smooth, float metal, float glow, int veins, int warts, int seed)
        { return new HeartSpec { S = S, Skin = skin, Skin2 = skin2, Vein = vein, Cut = cut, Smooth = smooth, Metal = metal, Glow = glow, Veins = veins, Warts = warts, Seed = seed, Extra = UnityEngine.Color.white }; }

        /// <summary>Living Heartwood: a rough log with ringed sockets at both ends,
        /// two knots on top and two thongs carrying small leaves.</summary>
        private static void HeartwoodLog(GearMesh m)
        {
            GearMat wood = new GearMat(Cc(.3f, .22f, .13f), 0f, .15f, 0f, "leather");
            GearMat dark = new GearMat(Cc(.62f, .5f, .3f), 0f, .3f, 0f);
            GearMat moss = new GearMat(Cc(.45f, .33f, .18f), 0f, .3f, 0f);
            GearMat pips = new GearMat(Cc(.25f, .6f, .2f), 0f, .5f, .2f);
            GearMat string_ = new GearMat(Cc(.3f, .5f, .15f), 0f, .2f, 0f, "leather");
            // The log lies along x, 0.11 long with radius thick, and its axis height equals that
            // radius.
            const float thick = .034f; const float width = .11f;
            float hh = thick;
            UnityEngine.Vector3 l = new UnityEngine.Vector3(-width * .5f, hh, 0), rr_ = new UnityEngine.Vector3(width * .5f, hh, 0);
            System.Collections.Generic.List<UnityEngine.Vector3> cp = new System.Collections.Generic.List<UnityEngine.Vector3>();
            // Nine points jittered up to 2 mm in y and z roughen the axis. The radius ripples ±5%
            // with sin(17u).
            for (int i = 0; i <= 8; i++) cp.Add(UnityEngine.Vector3.Lerp(l, rr_, i / 8f) + new UnityEngine.Vector3(0f, .002f * UnityEngine.Mathf.Sin(i * 1.7f), .002f * UnityEngine.Mathf.Cos(i * 1.3f)));
            m.Path(cp, u => thick * (1f + .05f * UnityEngine.Mathf.Sin(u * 17f)), wood, 16, false);
            // ringed sockets at both ends, each with a live green core
            for (int q = -1; q <= 1; q += 2)
            {
                // q = −1 builds the left end and q = +1 the right, with dir pointing outward.
                UnityEngine.Vector3 a = q < 0 ? l : rr_;
                UnityEngine.Vector3 dir = UnityEngine.Vector3.right * q;
                m.Tube(a, a + dir * .0015f, thick * .93f, thick * .93f, dark, 20); // socket
                // Four rings at 0.2, 0.4, 0.6 and 0.8 of thick (0.0068 to 0.0272) sit just past
                // the 1.5 mm end disc.
                for (int i = 1; i <= 4; i++)
                    m.Torus(a + dir * .0018f, UnityEngine.Vector3.right, thick * (.2f * i), .0008f, moss, 20, 4);
                m.Ball(a + dir * .002f, .003f, new GearMat(Cc(.35f, .5f, .2f), 0, .4f, .3f), 6); // live green in the rings
            }
            // two knots on top of the log
            m.Ball(new UnityEngine.Vector3(.01f, hh + thick * .9f, thick * .5f), .011f, wood, 8);
            m.Ball(new UnityEngine.Vector3(-.02f, hh + thick * .95f, -thick * .3f), .016f, string_, 8);
            // two thongs rising from the top, each carrying small leaves
            for (int q = 0; q < 2; q++)
            {
                // q = 0 starts at x = −0.02 and +StrapThickF78 in z, and q = 1 mirrors both.
                UnityEngine.Vector3 a = new UnityEngine.Vector3(.02f * (q * 2 - 1), hh + thick * .9f, StrapThickF78 * (1 - 2 * q));
                System.Collections.Generic.List<UnityEngine.Vector3> tP = new System.Collections.Generic.List<UnityEngine.Vector3>();
                // Six points climb 9 mm per step, move 6 mm per step in x away from the centre,
                // and wiggle in z.
                for (int i = 0; i <= 5; i++) tP.Add(a + new UnityEngine.Vector3(.006f * i * (q * 2 - 1), .009f * i, .004f * i * UnityEngine.Mathf.Sin(i + q)));
                m.Path(tP, u => UnityEngine.Mathf.Lerp(.0028f, .0012f, u), new GearMat(Cc(.35f, .5f, .2f), 0, .3f, 0), 6);
                // Leaves sit on tP[2], tP[3] and tP[4], alternating sides in x and fanning in z
                // from −0.5 to +0.5.
                for (int i = 0; i < 3; i++)
                {
                    UnityEngine.Vector3 p = tP[2 + i]; UnityEngine.Vector3 hd = new UnityEngine.Vector3((i % 2 == 0 ? 1f : -1f) * .6f, .4f, (i - 1) * .5f).normalized;
                    // Each leaf is centred 8 mm out along hd: 9 mm long, 5 mm wide and 1.8 mm
                    // thick. hd always has y = 0.4 before normalising, so it is never parallel to
                    // x and both cross products are non-zero.
                    m.Ellipsoid(p + hd * .008f, hd * .009f, UnityEngine.Vector3.Cross(hd, UnityEngine.Vector3.right).normalized * .0018f, UnityEngine.Vector3.Cross(hd, UnityEngine.Vector3.Cross(hd, UnityEngine.Vector3.right)).normalized * .005f, pips, 8);
                }
            }
        }

        /// <summary>
        /// Same contract as PotionPartsFix10b. Ids not listed go to PotionPartsFix10d.
        /// </summary>
        private static bool PotionPartsFix10c(GearMesh m, string id)
        {
            switch (id)
            {   // ---- troll heart with a healed bite scar ----
                case "TrollHeart":
                    { HeartSpec h = Heart(.09f, Cc(.46f, .52f, .34f), Cc(.4f, .46f, .3f), Cc(.3f, .4f, .2f), Cc(.25f, .12f, .1f), .4f, 0f, 0f, 3, 9, 4);
                        // Troll: a pale scar, 3 veins and 9 warts on each lobe.
                        h.Scar = true; h.Extra = Cc(.78f, .72f, .55f); HeartBuild(m, h); return true; }
                // ---- stitched heart with electrodes ----
                case "GalvanicHeart":
                    { HeartSpec h = Heart(.085f, Cc(.74f, .58f, .56f), Cc(.66f, .52f, .52f), Cc(.5f, .35f, .45f), Cc(.25f, .12f, .12f), .5f, 0f, 0f, 2, 0, 7);
                        // Galvanic: no warts, plus stitches and electrodes.
                        h.Stitch = true; h.Electrodes = true; HeartBuild(m, h); return true; }
                // ---- golem iron core with constriction bands ----
                case "GolemIronCore":
                    { HeartSpec h = Heart(.09f, Cc(.34f, .33f, .36f), Cc(.28f, .27f, .3f), Cc(.2f, .2f, .22f), Cc(.1f, .1f, .1f), .55f, .8f, .6f, 0, 0, 1);
                        // Golem: metal 0.8 and glow 0.6 with no veins or warts. The bands' plate
                        // glows at 0.6.
                        h.Bands = true; HeartBuild(m, h); return true; }
                case "LivingHeartwood": HeartwoodLog(m); return true;
                default: return PotionPartsFix10d(m, id);
            }
        }
    }
}
