using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // The panel framing math, checked headlessly.
    // The lens vertical field at distance d is 2*d*tan(fov/2) and the aim sits at the middle of
    // chin..crown, so the height must hold chin..crown plus the configured margin above and below,
    // at every lens and every body size, and no filter depends on it.
    // A tall body's head must be framed with the aim at the middle of chin..crown, so the head
    // stays wholly inside the lens rather than being cut off at the chin.
    public static class FefSelfTest403
    {
        private static void E(bool ok, string what)
        {
            // Throwing makes the enclosing Step fail with this message.
            if (!ok) throw new System.Exception(what);
        }

        [FefScope("headframe", "v403", new string[] { },
             Doc = "head-panel framing math: chin to crown plus 15 % margin fits every lens, same relative margin for any head size; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            yield return Step("headframe: the framed height holds chin..crown plus the margin on each side", () =>
            {
                foreach (float fov in new[] { 30f, 32f })
                    foreach (float scale in new[] { 0.8f, 1f, 1.4f })
                    {
                        // At scale 1 the head is 0.30 tall, with a 0.045 margin on each side. The
                        // visible height is 0.39, so at 30° d = 0.39 / (2·tan 15°) ≈ 0.73.
                        float chin = 1.55f * scale, crown = 1.85f * scale;
                        FefHeadFrame.Compute(chin, crown, fov, 0.15f, 1f,
                            out float aim, out float d, out float visible);
                        // The visible height is recomputed from d with the lens formula, so
                        // Compute's own visible output is checked against it.
                        float vis = 2f * d * Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f);
                        // The tolerance grows with scale because the heights do.
                        E(Mathf.Abs(vis - visible) < 0.001f * scale, "visible height " + vis + " != framed " + visible);
                        // The check uses 0.14 rather than 0.15 so these strict comparisons leave
                        // room for float error. The exact 15 % is checked next.
                        E(aim - vis * 0.5f < chin - 0.14f * (crown - chin) &&
                          aim + vis * 0.5f > crown + 0.14f * (crown - chin),
                            "margin short at fov " + fov + " scale " + scale);
                        E(Mathf.Abs(((chin - (aim - vis * 0.5f)) / (crown - chin)) - 0.15f) < 0.001f, "bottom margin not 15 % of the head");
                        E(Mathf.Abs((((aim + vis * 0.5f) - crown) / (crown - chin)) - 0.15f) < 0.001f, "top margin not 15 % of the head");
                    }
            }, 0.1f);

            yield return Step("headframe: a head twice as tall sits at twice the distance (same relative framing)", () =>
            {
                // The heads are 0.3 and 0.6 tall at the same lens and margin. Framed height grows
                // in step with head height, so d must exactly double.
                FefHeadFrame.Compute(1f, 1.3f, 30f, 0.15f, 1f, out _, out float dSmall, out _);
                FefHeadFrame.Compute(1f, 1.6f, 30f, 0.15f, 1f, out _, out float dBig, out _);
                E(Mathf.Abs(dBig / dSmall - 2f) < 0.001f, "distance ratio " + (dBig / dSmall));
            }, 0.1f);

            // A tall body's head (Goliath m): chin 3001.916, crown 3002.870 - the aim must be the
            // middle of chin..crown and the whole head inside every framed lens.
            yield return Step("headframe: a tall body's head (Goliath m live numbers, chin 3001.916 crown 3002.870) is centred on the head and wholly inside every lens, never on the neck (2026-11-10 chin-only tiles)", () =>
            {
                foreach (float fov in new[] { 30f, 32f })
                {
                    FefHeadFrame.Compute(3001.916f, 3002.87f, fov, 0.15f, 1f,
                        out float aim, out float d, out float vis);
                    float visHalf = d * Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f);
                    // 3002.393 is (3001.916 + 3002.870) / 2. Near 3000 a float step is about
                    // 0.00024, so the 0.001 tolerance allows only a few rounding steps.
                    E(Mathf.Abs(aim - 3002.393f) < 0.001f, "aim " + aim + " is not the middle of chin..crown");
                    E(aim - visHalf < 3001.916f && aim + visHalf > 3002.87f,
                        "frame " + (aim - visHalf) + ".." + (aim + visHalf) + " does not hold chin..crown at fov " + fov);
                    // and the camera is more than 2 m out from a 0.95 m head
                    E(d > 2f, "a 0.95 m head sits at " + d + " m, a fixed near camera would give chin-only tiles");
                }
            }, 0.1f);

            // Photo weather: rain is forced and the player made Wet, then ClearPhotoWeather must
            // force Clear, strip the Wet effect and leave no precipitation system emitting.
            yield return Step("photo weather: setup - Rain forced and the player Wet", () =>
            {
                E(player != null && EnvMan.instance != null, "no player or EnvMan");
                // Both the debug env and the forced env are set. The next step requires
                // ClearPhotoWeather to reset m_debugEnv to Clear as well.
                EnvMan.instance.m_debugEnv = "Rain";
                EnvMan.instance.SetForceEnvironment("Rain");
                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
                E(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet), "could not set up a Wet effect");
            }, 3.5f);

            yield return Step("photo weather: ClearPhotoWeather (what every shoot calls) strips the Wet effect and forces Clear", () =>
            {
                Log("rain before: env " + FefDevLoop.CurrentEnvName() + ", emitting rain/precipitation systems " + FefDevLoop.ActivePrecipitation());
                string line = FefDevLoop.ClearPhotoWeather(player);
                Log(line);
                E(EnvMan.instance.m_debugEnv == "Clear", "debugEnv is " + EnvMan.instance.m_debugEnv);
                E(!player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet), "Wet effect still on");
                // The returned report must say the effect was removed, not only that the weather
                // changed.
                E(line.Contains("removed"), "line: " + line);
            }, 4f);

            yield return Step("photo weather: 4 s later the running env is Clear and no rain/precipitation particle system emits", () =>
            {
                var names = new System.Collections.Generic.List<string>();
                FefDevLoop.PrecipitationSystems(stop: false, names);
                Log("after: env " + FefDevLoop.CurrentEnvName() + ", emitting precipitation systems " + FefDevLoop.ActivePrecipitation()
                    + " [" + string.Join(", ", names.ToArray()) + "]");
                E(FefDevLoop.CurrentEnvName() == "Clear", "env is " + FefDevLoop.CurrentEnvName());
                E(FefDevLoop.ActivePrecipitation() == 0, FefDevLoop.ActivePrecipitation() + " precipitation systems still emit");
                // Wet is checked again after the wait, so a Wet effect put back while rain still
                // fell fails here.
                E(!player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet), "Wet came back");
            }, 0.1f);

            // Head rule (Dwarf m): beard vertices below the chin carry weight 0 for Head, so the
            // weight rule alone stops at the head-weighted vertex, while the forward-mass rule
            // must descend into the beard.
            yield return Step("headframe: a beard whose vertices carry 0 Head weight (Neck only) below the jaw is inside the frame (Dwarf m)", () =>
            {
                var go = new GameObject("hf_test");
                var head = new GameObject("head").transform;
                var neck = new GameObject("neck").transform;
                head.SetParent(go.transform, false);
                neck.SetParent(go.transform, false);
                head.localPosition = new Vector3(0f, 1.6f, 0f);
                try
                {
                    // head at 1.6, one face vertex on Head, and below it a row of
                    // vertices on Neck only (weight 0 Head) sinking to 1.33
                    var ys = new[] { -0.02f, -0.07f, -0.12f, -0.17f, -0.22f, -0.27f };
                    var verts = new Vector3[ys.Length];
                    var bws = new BoneWeight[ys.Length];
                    for (int i = 0; i < ys.Length; i++)
                    {
                        // The vertices sit at y 1.58, 1.53, 1.48, 1.43, 1.38 and 1.33. The first
                        // five stand 0.25 forward as the beard. The last one, at 0.10, is the
                        // chest falling away.
                        verts[i] = new Vector3(0f, 1.6f + ys[i], i < 5 ? 0.25f : 0.10f);
                        bws[i].boneIndex0 = i == 0 ? 0 : 1; // 0: Head, 1: Neck
                        bws[i].weight0 = 1f;
                    }
                    var mesh = new Mesh();
                    mesh.vertices = verts;
                    mesh.triangles = new[] { 0, 1, 2 };
                    mesh.boneWeights = bws;
                    // The bind poses are taken from the current transforms, so skinning leaves
                    // every vertex where the mesh puts it. With go at the origin, mesh y equals
                    // world y.
                    mesh.bindposes = new[] { head.worldToLocalMatrix, neck.worldToLocalMatrix };
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = mesh;
                    smr.bones = new[] { head, neck };
                    float weightOnly = FefHeadFrame.LowestHeadVertexY(smr, head, 0.02f);
                    E(Mathf.Abs(weightOnly - 1.58f) < 0.01f, "weight rule alone should stop at the one head-weighted vertex (1.58): " + weightOnly);
                    float mass = FefHeadFrame.ForwardMassBottomY(smr, head, Vector3.forward, Vector3.right);
                    E(float.IsNaN(mass) == false && mass <= 1.35f + 0.001f && mass > 1.30f,
                        "forward mass bottom " + mass + " (want about 1.35: the beard tip at 1.38 inside, the falling-away chest out)");
                }
                finally
                {
                    // Destroy runs in finally, so a failed check does not leave the test objects
                    // in the scene.
                    Object.Destroy(go);
                }
            }, 0.1f);

            yield return Step("headframe: forward mass depth on the measured Dwarf m / Dwarf f / Orc m profiles", () =>
            {
                // bucket profiles under the chin, measured live:
                // Dwarf m, a long beard
                float[] dwarfM = { 0.27f, 0.28f, 0.26f, 0.27f, 0.27f, 0.28f, 0.28f, 0.28f, 0.27f, 0.27f, 0.23f, 0.22f };
                // Dwarf f, the shorter beard plus the chest rising below it
                float[] dwarfF = { 0.14f, 0.13f, 0.10f, 0.13f, 0.15f, 0.17f, 0.18f, 0.18f, 0.18f, 0.17f, 0.15f, 0.11f };
                // Orc m, a soft patch after the first four buckets, so the frame stops above it
                float[] orcM = { 0.22f, 0.22f, 0.23f, 0.20f, 0.13f, 0.18f, 0.17f, 0.16f, 0.18f, 0.16f, 0.14f, 0.11f };
                // Per the 10 = 50 cm message, each bucket is 5 cm of depth under the chin.
                E(FefHeadFrame.ForwardMassBuckets(dwarfM) == 10, "dwarf m buckets " + FefHeadFrame.ForwardMassBuckets(dwarfM) + " (want 10 = 50 cm of beard)");
                // The expected counts end at the profile's first drop. For Dwarf f that is the
                // 0.10 in its third bucket, so the later chest rise is not counted. For Orc m it
                // is the 0.13 after four buckets.
                E(FefHeadFrame.ForwardMassBuckets(dwarfF) <= 2, "dwarf f buckets " + FefHeadFrame.ForwardMassBuckets(dwarfF) + " (the chest must not count)");
                E(FefHeadFrame.ForwardMassBuckets(orcM) == 4, "orc m buckets " + FefHeadFrame.ForwardMassBuckets(orcM));
            }, 0.1f);
        }
    }
}
