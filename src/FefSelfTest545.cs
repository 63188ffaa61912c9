/*
 * Checks FefRaceModelBody's wing flap mapping numerically. WingHz must give FwFlyHz at hover,
 * FwTopHz at the top fraction, a value strictly between at mid speed, a rise without dips or
 * jumps, and FwIdleHz on the ground. One step also parses two throwaway look rows through
 * FefFolkBody to check that wingcruise= is read or defaulted, then feeds that cruise speed through
 * SpeedFrac into WingHz.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // The wingbeat speed term (design/climb-speed-wing-speed.md): a flying winged pmat's flap hz rides
    // its speed: WingHz(speed, speedFrac) maps an on-ground 0 to FwIdleHz (the idle walk flap, row files
    // unchanged), a hover to FwFlyHz (the hand-set climb flap) and the top fly speed to FwTopHz, smooth
    // in between. The top fly speed is the look's wingcruise= (absent = FwCruiseDefault 2.5).
    public static class FefSelfTest545
    {
        [FefScope("wingbeat1", "v545", Doc =
            "the wingbeat speed term: flight hz = FwFlyHz at hover, FwTopHz at the top fly speed, between at mid " +
            "speed, smooth; the ground beat stays FwIdleHz")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("hover hz = FwFlyHz", delegate
            {
                // As these steps use it, a first argument of 1 is the flying case and 0 the ground
                // case; the second argument is the speed fraction.
                float h = FefRaceModelBody.WingHz(1f, 0f);
                Log("  hover " + h);
                if (Mathf.Abs(h - FefRaceModelBody.FwFlyHz) > 0.001f) throw new Exception("hover hz " + h);
            });
            yield return Step("top speed hz = FwTopHz, above FwFlyHz", delegate
            {
                float h = FefRaceModelBody.WingHz(1f, 1f);
                Log("  top " + h);
                // The top beat must also sit more than 0.5 Hz above the hover beat, so the two
                // constants cannot be set close together.
                if (Mathf.Abs(h - FefRaceModelBody.FwTopHz) > 0.001f || h <= FefRaceModelBody.FwFlyHz + 0.5f) throw new Exception("top hz " + h);
            });
            yield return Step("mid speed between", delegate
            {
                float h = FefRaceModelBody.WingHz(1f, 0.5f);
                Log("  mid " + h);
                if (h <= FefRaceModelBody.FwFlyHz + 0.01f || h >= FefRaceModelBody.FwTopHz - 0.01f) throw new Exception("mid hz " + h);
            });
            yield return Step("smooth: no step between neighbouring speeds", delegate
            {
                float prev = FefRaceModelBody.WingHz(1f, 0f);
                for (int i = 1; i <= 100; i++)
                {
                    float h = FefRaceModelBody.WingHz(1f, i / 100f);
                    // Over 100 fraction steps of 0.01, the beat may not drop (with 1e-5 slack) or
                    // rise by more than 0.05 Hz in one step. A 1 Hz range therefore needs at least
                    // 20 steps to cover.
                    if (h < prev - 1e-5f || h - prev > 0.05f) throw new Exception("step at " + i + ": " + prev + " -> " + h);
                    prev = h;
                }
            });
            yield return Step("cruise: the look row's wingcruise= is read, absent = FwCruiseDefault (2.5); " +
                "frac(0)->FwFlyHz, frac(cruise)->FwTopHz, between, clamped, zero cruise = no term", delegate
            {
                // One row names wingcruise=2 and one has no wingcruise at all. Both rows are
                // removed from Looks right after reading, before any assertion.
                FefFolkBody.Parse("WbTestA height=1 wingcruise=2\nWbTestB height=1");
                float w = FefFolkBody.Get("WbTestA").WingCruise;
                float d = FefFolkBody.Get("WbTestB").WingCruise;
                FefFolkBody.Looks.Remove("WbTestA");
                FefFolkBody.Looks.Remove("WbTestB");
                float cw = FefRaceModelBody.WingCruise(w);
                float cd = FefRaceModelBody.WingCruise(d);
                if (Mathf.Abs(cw - 2f) > 1e-4f) throw new Exception("row wingcruise=2 gave cruise " + cw);
                if (Mathf.Abs(cd - 2.5f) > 1e-4f || Mathf.Abs(FefRaceModelBody.FwCruiseDefault - 2.5f) > 1e-4f)
                    throw new Exception("absent gave cruise " + cd + " (want 2.5)");
                float c = cw;
                // With c = 2, speed 0 gives fraction 0 (the hover beat) and speed 2 gives 1 (the
                // top beat). Speed 1 must land in between, and speed 8 must clamp to the top beat.
                float he = FefRaceModelBody.WingHz(1f, FefRaceModelBody.SpeedFrac(0f, c));
                float ch = FefRaceModelBody.WingHz(1f, FefRaceModelBody.SpeedFrac(c, c));
                float hm = FefRaceModelBody.WingHz(1f, FefRaceModelBody.SpeedFrac(c * 0.5f, c));
                float hx = FefRaceModelBody.WingHz(1f, FefRaceModelBody.SpeedFrac(c * 4f, c));
                Log("  speed 0 " + he + " cruise " + ch + " half " + hm + " 4x " + hx);
                if (Mathf.Abs(he - FefRaceModelBody.FwFlyHz) > 0.001f || Mathf.Abs(ch - FefRaceModelBody.FwTopHz) > 0.001f
                    || Mathf.Abs(hx - FefRaceModelBody.FwTopHz) > 0.001f || hm <= he + 0.01f || hm >= ch - 0.01f) throw new Exception("cruise mapping");
                // With a zero cruise, SpeedFrac must give fraction 0 whatever the speed, which
                // turns the speed term off.
                if (FefRaceModelBody.SpeedFrac(2f, 0f) != 0f) throw new Exception("zero cruise must give frac 0");
            });
            yield return Step("ground hz = FwIdleHz at any speed fraction", delegate
            {
                foreach (float f in new[] { 0f, 0.5f, 1f })
                {
                    // A zero first argument must give FwIdleHz at fractions 0, 0.5 and 1, so speed
                    // has no effect on the ground beat.
                    float h = FefRaceModelBody.WingHz(0f, f);
                    if (Mathf.Abs(h - FefRaceModelBody.FwIdleHz) > 0.001f) throw new Exception("ground hz " + h + " at " + f);
                }
            });
        }
    }
}
