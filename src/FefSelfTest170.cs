/*
 * Runs the v170 self-test as a chain of steps. Each step hands a label, an action of assertions
 * and a float to the caller's Step function, and the public Run enumerator yields whatever Step
 * returns. The checks cover day slots and trade plans, road routing, the season cycle and its
 * multipliers, caravan plans and positions, the night market, escort sign-on, work animations on
 * the player's animator, and the pens and side sites of the current place. A failed check throws
 * through E with a message. Steps that force static hooks (TestFrac, TestMonth, TestDay) or the
 * player's "fef_escort" value save them first and put them back in finally, so later steps see the
 * values from before.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>v170 tests: the day's course, the year's, caravans round the towns,
    /// a night at the market, the road, folk at their work, pens and side sites.</summary>
    public static class FefSelfTest170
    {
        /// <summary>
        /// Assertion helper: a false condition throws a plain Exception carrying the message, which
        /// ends the running action at that check; what happens next is left to Step.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Wraps the lazy Steps sequence in an IEnumerator so it can be driven like a coroutine,
        /// passing each Step result through in order.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            // Steps is an iterator, so each Step call below runs only when this loop advances to
            // it.
            foreach (object x in Steps(player, Step, Log)) yield return x;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            // The opening step only logs the scope of the run.
            yield return Step("v170 start", () =>
                Log("  schedules, seasons, caravans, the night market, escorts, town work (offline checks)"), 0.2f);

            // --- FefSchedule: the parts of the day -------------------------------
            yield return Step("v170 schedules: the parts of the day", () =>
            {
                // SlotAt takes a fraction of the day; 0.0, 0.1 and 0.9 all count as night, so
                // night spans the wrap past 1 back to 0.
                E(FefSchedule.SlotAt(0.1f) == FefSlot.Night && FefSchedule.SlotAt(0.9f) == FefSlot.Night
                    && FefSchedule.SlotAt(0.0f) == FefSlot.Night, "late night isn't night");
                // Morning is expected to cover at least 0.26 to 0.32.
                E(FefSchedule.SlotAt(0.26f) == FefSlot.Morning && FefSchedule.SlotAt(0.32f) == FefSlot.Morning,
                    "dawn isn't morning");
                // Work must hold from 0.4 through 0.69, just short of the evening checked next.
                E(FefSchedule.SlotAt(0.4f) == FefSlot.Work && FefSchedule.SlotAt(0.6f) == FefSlot.Work
                    && FefSchedule.SlotAt(0.69f) == FefSlot.Work, "the day isn't for work");
                // Evening must cover at least 0.75 to 0.80; the schedule test below also relies on
                // 0.8 being evening.
                E(FefSchedule.SlotAt(0.75f) == FefSlot.Evening && FefSchedule.SlotAt(0.80f) == FefSlot.Evening,
                    "dusk isn't evening");
                // 1.30 must give the same slot as 0.30, so SlotAt has to wrap values above 1
                // rather than clamp them.
                E(FefSchedule.SlotAt(1.30f) == FefSlot.Morning, "the hour doesn't wrap");
                // Every night hour lands at night or in the evening.
                List<RTime> all = FefRealmData.Times ?? new List<RTime>();
                // With no time table the list is empty, so this loop and the log below do nothing;
                // night hours may also fall in the evening slot.
                foreach (RTime t in all)
                    E(!t.Night || FefSchedule.SlotAt((float)t.Frac) == FefSlot.Night
                        || FefSchedule.SlotAt((float)t.Frac) == FefSlot.Evening,
                        "a night hour (" + t.Id + ") counts as day");
                // Logs each time id with its lowercased slot, such as "id night".
                Log("  " + string.Join(", ", all.Select(
                    t => t.Id + " " + FefSchedule.SlotAt((float)t.Frac).ToString().ToLowerInvariant())));
            }, 0.1f);

            // JobOf turns a free-text role into a trade word; a capitalised title such as "Gate
            // Captain" still maps to guard, and roles with no trade give "".
            yield return Step("v170 schedules: trades and where they go", () =>
            {
                // Both a plain guard role and a captain's title must map to the guard trade.
                E(FefSchedule.JobOf("town guard") == "guard" && FefSchedule.JobOf("Gate Captain") == "guard",
                    "guards aren't guards");
                E(FefSchedule.JobOf("farmer") == "farmer" && FefSchedule.JobOf("shepherd") == "farmer",
                    "farmers aren't farmers");
                E(FefSchedule.JobOf("master smith") == "smith" && FefSchedule.JobOf("miner") == "miner"
                    && FefSchedule.JobOf("woodcutter") == "woodcutter", "trades wrong");
                // An empty role and roles without a trade must give an empty trade, not a default.
                E(FefSchedule.JobOf("bandit") == "" && FefSchedule.JobOf("innkeeper") == ""
                    && FefSchedule.JobOf("") == "", "a bandit or a keeper has a trade");
                // The day, by trade, and where the rest of it is spent.
                E(FefSchedule.Plan("guard", FefSlot.Work, 50, true, true) == "patrol"
                    && FefSchedule.Plan("guard", FefSlot.Night, 50, true, true) == "patrol",
                    "the watch doesn't walk its round");
                // Plan takes a trade, a slot, a roll from 0 to 99 and two flags; a guard patrols
                // at night on roll 50 but goes home on roll 10, so the night watch depends on a
                // roll threshold between them.
                E(FefSchedule.Plan("guard", FefSlot.Night, 10, true, true) == "home",
                    "every guard is on the night watch");
                // Farmers work in both the Morning and Work slots.
                E(FefSchedule.Plan("farmer", FefSlot.Work, 50, true, true) == "work"
                    && FefSchedule.Plan("farmer", FefSlot.Morning, 50, true, true) == "work",
                    "farmers don't work");
                // With the second flag false a farmer strolls instead of working; at night the
                // farmer goes home whatever the flags are.
                E(FefSchedule.Plan("farmer", FefSlot.Work, 50, true, false) == "stroll"
                    && FefSchedule.Plan("farmer", FefSlot.Night, 50, true, true) == "home",
                    "a farmer with no field, or at night");
                // With the first flag false, an evening that would go to the tavern goes home
                // instead.
                E(FefSchedule.Plan("smith", FefSlot.Evening, 10, true, true) == "tavern"
                    && FefSchedule.Plan("smith", FefSlot.Evening, 10, false, true) == "home",
                    "the evening tavern");
                // Folk with no trade run errands in the morning on roll 70 and go home at night.
                E(FefSchedule.Plan("", FefSlot.Morning, 70, true, true) == "errand"
                    && FefSchedule.Plan("", FefSlot.Night, 70, true, true) == "home",
                    "townsfolk's morning or night");
                // No-trade folk in the evening go to the tavern on roll 20 and home on roll 80, so
                // the split lies between those rolls.
                E(FefSchedule.Plan("", FefSlot.Evening, 20, true, true) == "tavern"
                    && FefSchedule.Plan("", FefSlot.Evening, 80, true, true) == "home",
                    "the evening crowd");
                // The mix is human — a share to the bench, not to everyone.
                int tavern = 0;
                // Sweeps every roll from 0 to 99 once, so the tavern count reads directly as a
                // percentage; if rolls below 40 went to the tavern, the count would be 40 and
                // pass.
                for (int r = 0; r < 100; r++)
                    if (FefSchedule.Plan("", FefSlot.Evening, r, true, true) == "tavern") tavern++;
                E(tavern > 20 && tavern < 80, "the tavern crowd is everyone or no one (" + tavern + "%)");
            }, 0.1f);

            // Checks where a place's hour comes from: its own time, the live world clock, or the
            // forced test hour.
            yield return Step("v170 schedules: the place's hour or the world's", () =>
            {
                // A place keeps its own hour, the sky or not.
                Realm here = new Realm { Seed = "zz170", Time = new RTime { Id = "golden", Frac = 0.69 },
                    AnchorMode = "float" };
                // Saved so the finally block can restore it; otherwise later steps and normal play
                // would keep a forced hour.
                float wasTest = FefSchedule.TestFrac;
                try
                {
                    // The checks below expect that, with TestFrac at -1, no forced hour applies
                    // and the realm's own or live hour is read.
                    FefSchedule.TestFrac = -1f;
                    float f = FefSchedule.Frac(here);
                    // EnvMan.instance can be null when no world is running, so the world's
                    // fraction is logged and checked only when it exists.
                    Log("  LiveClock " + FefSchedule.LiveClock + ": the hour here " + f.ToString("0.00")
                        + (EnvMan.instance != null ? ", the world's " + EnvMan.instance.GetDayFraction().ToString("0.00") : ""));
                    // In fixed-hour mode the realm's Frac of 0.69 must come back unchanged; in
                    // live mode it must be within 0.01 of the world's fraction; in live mode with
                    // no EnvMan nothing is checked.
                    if (!FefSchedule.LiveClock)
                        E(Mathf.Approximately(f, 0.69f), "a place doesn't keep its own hour");
                    else if (EnvMan.instance != null)
                        E(Mathf.Abs(f - EnvMan.instance.GetDayFraction()) < 0.01f, "the live clock isn't the world's");
                    // A "deep" anchored place with Frac 0 must give 0, and this check runs
                    // whatever LiveClock is set to.
                    Realm deep = new Realm { Seed = "zz170d", Time = new RTime { Id = "midnight", Frac = 0.0 },
                        AnchorMode = "deep" };
                    E(Mathf.Approximately(FefSchedule.Frac(deep), 0f), "underground follows the sky");
                    // Forcing 0.8, which SlotAt puts in the evening, shows that Slot(realm) reads
                    // the hour through the test hook.
                    FefSchedule.TestFrac = 0.8f;
                    E(FefSchedule.Slot(here) == FefSlot.Evening, "the test hour isn't used");
                }
                finally { FefSchedule.TestFrac = wasTest; }
            }, 0.1f);

            // RoadRoute returns waypoints ending at the target, following road polylines when that
            // is worth doing.
            yield return Step("v170 schedules: a road route between buildings", () =>
            {
                // R is the layout radius; each road is a list of {x, y} points spaced 20 apart.
                RLayout lay = new RLayout { R = 120 };
                // A road down the middle, and one across it.
                lay.Roads.Add(new List<double[]> { new double[] { 0, 0 }, new double[] { 20, 0 },
                    new double[] { 40, 0 }, new double[] { 60, 0 }, new double[] { 80, 0 } });
                // The cross road starts at (82, 2), about 2.8 away from the main road's end at
                // (80, 0), so the route has to bridge a small gap rather than a shared point.
                lay.Roads.Add(new List<double[]> { new double[] { 82, 2 }, new double[] { 82, 22 },
                    new double[] { 82, 42 }, new double[] { 82, 62 }, new double[] { 82, 82 } });
                // Start and target each lie about 4.5 from the nearest road end, so both ends need
                // a short walk onto and off the roads.
                Vector2 from = new Vector2(-2f, 4f), to = new Vector2(86f, 84f);
                // A direct walk gives a single point, the target itself, so the starting point is
                // not part of the list.
                List<Vector2> path = FefSchedule.RoadRoute(lay, from, to);
                Log("  route: " + string.Join(" ", path.Select(p => "(" + p.x.ToString("0") + "," + p.y.ToString("0") + ")")));
                // At least five points are needed, and the final point must equal the target
                // exactly.
                E(path.Count >= 5 && path.Last() == to, "no route along the roads (" + path.Count + " points)");
                // Down the main road, round the corner, up the cross road, with no long jumps.
                E(path.Any(p => (p - new Vector2(80, 0)).magnitude < 3f || (p - new Vector2(82, 2)).magnitude < 3f),
                    "the route skipped the junction");
                // Checks each gap between consecutive points except the last leg into the target;
                // road points 20 apart pass under the 25 limit.
                for (int i = 1; i < path.Count - 1; i++)
                    E((path[i] - path[i - 1]).magnitude < 25f, "a jump between road points");
                // A few steps across the square go straight there.
                E(FefSchedule.RoadRoute(lay, new Vector2(10, 5), new Vector2(14, 9)).Count == 1,
                    "a few steps went round by the road");
                // No roads at all: they walk straight over.
                E(FefSchedule.RoadRoute(new RLayout { R = 50 }, new Vector2(0, 0), new Vector2(40, 0)).Count == 1,
                    "no roads, and still a road route");
            }, 0.1f);

            // --- FefSeason: the year's cycle -------------------------------------
            yield return Step("v170 seasons: the cycle", () =>
            {
                // Every day's season follows its calendar month.
                for (int day = 1; day <= 480; day++)
                {
                    // Only the middle out value, the month, is used here.
                    FefCalendar.Parts(day, out _, out int m, out _);
                    // Months 11, 0 and 1 map to season 0, 2 to 4 map to 1, 5 to 7 map to 2, and 8
                    // to 10 map to 3; for example month 6 gives 2, which matches the summer check
                    // further down.
                    int want = m == 11 || m <= 1 ? 0 : m <= 4 ? 1 : m <= 7 ? 2 : 3;
                    E(FefSeason.IndexOn(day, 30) == want, "day " + day + " (month " + m + ") is season " +
                        FefSeason.IndexOn(day, 30) + ", the calendar says " + want);
                }
                // Short, medium and long seasons, to check that IndexOn scales with any length.
                int[] lens = { 5, 12, 45 };
                foreach (int len in lens)
                {
                    int[] counts = new int[4];
                    // Starting prev at day 1's season keeps the first day from counting as a
                    // change.
                    int prev = FefSeason.IndexOn(1, len);
                    // Over len × 4 days each season must be seen exactly len times, such as
                    // 5/5/5/5 for len 5; this holds even if day 1 falls mid-season, because the
                    // first season's days wrap around to the end.
                    for (int day = 1; day <= len * 4; day++)
                    {
                        int s = FefSeason.IndexOn(day, len);
                        counts[s]++;
                        if (s != prev)
                        {
                            // Seasons move forward by one and wrap from 3 back to 0.
                            E(s == (prev + 1) % 4, "seasons out of order (len " + len + ")");
                            E(FefSeason.DayOfSeason(day, len) == 1, "a new season doesn't start on its day 1");
                        }
                        // DayOfSeason must stay between 1 and len on every day, not only on change
                        // days.
                        E(FefSeason.DayOfSeason(day, len) >= 1 && FefSeason.DayOfSeason(day, len) <= len,
                            "day of season out of range");
                        prev = s;
                    }
                    E(counts.All(c => c == len), "len " + len + ": seasons of " + string.Join("/", counts));
                }
                // Both hooks are saved so the finally block can restore them.
                int wasM = FefSeason.TestMonth, wasD = FefSeason.TestDay;
                try
                {
                    // Month 0 must be winter, with an encounter multiplier above 1.
                    FefSeason.TestMonth = 0;
                    E(FefSeason.Name == "winter" && FefSeason.EncounterMul > 1f, "Deepwinter isn't winter");
                    FefSeason.TestMonth = 6;
                    E(FefSeason.Name == "summer", "Highsun isn't summer");
                    // Month -1 turns the month override off, so the forced TestDay must drive
                    // Index exactly as IndexOn does with the live Length.
                    FefSeason.TestMonth = -1;
                    FefSeason.TestDay = 1 + FefSeason.Length;
                    E(FefSeason.Index == FefSeason.IndexOn(FefSeason.TestDay, FefSeason.Length),
                        "the test day isn't used");
                    // Indents every line of the multi-line season text.
                    Log("  " + FefSeason.Text().Replace("\n", "\n  "));
                }
                finally { FefSeason.TestMonth = wasM; FefSeason.TestDay = wasD; }
            }, 0.1f);

            // PriceMulOf takes a season index and a one-letter goods kind; "p", "m" and "t" move
            // with the season, while "w", "r", "s" and "a" must stay exactly 1 in all four
            // seasons.
            yield return Step("v170 seasons: prices, crops, weather", () =>
            {
                // Winter bites and the warm season gives back; gear never moves.
                E(FefSeason.PriceMulOf(0, "p") > 1f && FefSeason.PriceMulOf(0, "m") > 1f, "winter supplies aren't dear");
                E(FefSeason.PriceMulOf(2, "p") < 1f && FefSeason.PriceMulOf(3, "t") < 1f, "summer and harvest aren't cheap");
                foreach (int s in new[] { 0, 1, 2, 3 })
                    foreach (string k in new[] { "w", "r", "s", "a" })
                        E(Mathf.Approximately(FefSeason.PriceMulOf(s, k), 1f), "gear changes price with the season");
                // Crops: quicker in spring, slower in winter, summer as it is.
                E(FefSeason.GrowMulOf(1) < 1f && FefSeason.GrowMulOf(0) > 1f && Mathf.Approximately(FefSeason.GrowMulOf(2), 1f),
                    "crops don't grow with the season");
                // Caps keep the winter growth multiplier at 1.30 or less and the spring one at
                // 0.85 or more.
                E(FefSeason.GrowMulOf(0) <= 1.30f && FefSeason.GrowMulOf(1) >= 0.85f, "crop changes aren't modest");
                // The weather's lean: snow only where the ground gets it, only in winter, the rest of each day's sky kept.
                Realm warm = new Realm { Seed = "zz170w", AnchorMode = "float",
                    Weather = new RWeather { Id = "clear", Env = "Clear" }, Biome = new RBiome { Id = "meadows" } };
                // EnvLean(realm, season, index) gives an environment name or null; across 40
                // indices, winter meadows must snow on some but not all of them.
                int snowWinter = 0, snowSummer = 0;
                for (int i = 0; i < 40; i++)
                {
                    if (FefSeason.EnvLean(warm, 0, i) == "Snow") snowWinter++;
                    // The ?? "" is needed because EnvLean returns null when it has no lean.
                    if ((FefSeason.EnvLean(warm, 2, i) ?? "").Contains("Snow")) snowSummer++;
                }
                E(snowWinter > 0 && snowWinter < 40 && snowSummer == 0,
                    "winter snow " + snowWinter + "/40, summer snow " + snowSummer);
                // In the badlands, winter must give null on every index: no lean at all, not just
                // no snow.
                Realm hot = new Realm { Seed = "zz170x", AnchorMode = "float",
                    Weather = new RWeather { Id = "clear", Env = "Clear" }, Biome = new RBiome { Id = "badlands" } };
                for (int i = 0; i < 40; i++)
                    E(FefSeason.EnvLean(hot, 0, i) == null, "snow in the badlands");
                // Summer over rainy meadows must lean to "Clear" on at least one of the 40
                // indices.
                Realm wet = new Realm { Seed = "zz170y", AnchorMode = "float",
                    Weather = new RWeather { Id = "rain", Env = "Rain" }, Biome = new RBiome { Id = "meadows" } };
                int clearSpell = 0;
                for (int i = 0; i < 40; i++)
                    if (FefSeason.EnvLean(wet, 2, i) == "Clear") clearSpell++;
                E(clearSpell > 0, "summer never clears the rain");
                // Two calls with the same arguments must agree, so the lean is fixed by realm,
                // season and index rather than rolled fresh each call.
                E(FefSeason.EnvLean(warm, 0, 3) == FefSeason.EnvLean(warm, 0, 3), "the weather's lean isn't the same twice");
                Log("  winter snow " + snowWinter + "/40 seasons, summer clear skies " + clearSpell + "/40");
            }, 0.1f);

            // --- FefCaravanRoutes: the caravans around the towns ------------------
            yield return Step("v170 caravans: routes", () =>
            {
                // Seven towns, so the plan has to split them across one or more routes.
                List<string> towns = new List<string> { "zz1", "zz2", "zz3", "zz4", "zz5", "zz6", "zz7" };
                // Make builds plans from the town list and a seed string; each plan has a Name,
                // its Stops, an Offset and a Cycle length.
                List<FefCaravanRoutes.Plan> plans = FefCaravanRoutes.Make(towns, "t170");
                Log("  " + string.Join("; ", plans.Select(p => p.Name + ": " + string.Join(">", p.Stops) + " (+" + p.Offset + ")")));
                E(plans.Count >= 1 && plans.All(p => p.Stops.Count >= 2), "a route with fewer than two stops");
                // Every town must lie on exactly one route, so the routes split the towns with
                // none shared or left out.
                foreach (string t in towns)
                    E(plans.Count(p => p.Stops.Contains(t)) == 1,
                        t + " is on " + plans.Count(p => p.Stops.Contains(t)).ToString() + " routes");
                // The first AsEnumerable makes Reverse call the LINQ method, which returns a
                // reversed sequence, instead of List's in-place void Reverse; the reversed input
                // must give identical plans, so order of input doesn't matter.
                List<FefCaravanRoutes.Plan> again = FefCaravanRoutes.Make(towns.AsEnumerable().Reverse().AsEnumerable(), "t170");
                E(again.Count == plans.Count && again.Zip(plans, (a, b) => a.Name == b.Name && a.Offset == b.Offset
                    && a.Stops.SequenceEqual(b.Stops)).All(x => x), "the plan isn't the same twice");
                // Fewer than two towns give no plans.
                E(FefCaravanRoutes.Make(new[] { "only" }, "t170").Count == 0
                    && FefCaravanRoutes.Make(new string[0], "t170").Count == 0, "a caravan with one town");
                // Two towns give one plan with a 4-day cycle: a day at each town and a day on the
                // road after each, as the round step below requires.
                List<FefCaravanRoutes.Plan> two = FefCaravanRoutes.Make(new[] { "a", "b" }, "t170");
                E(two.Count == 1 && two[0].Cycle == 4, "two towns, one route");
                // Each plan's name must be unique.
                E(plans.Select(p => p.Name).Distinct().Count() == plans.Count, "two caravans share a name");
            }, 0.1f);

            // Where(plan, day) gives a State that is either at a town (At set) or on the road
            // between From and To.
            yield return Step("v170 caravans: the round", () =>
            {
                foreach (FefCaravanRoutes.Plan p in FefCaravanRoutes.Make(new[] { "zz1", "zz2", "zz3", "zz4", "zz5" }, "t170b"))
                {
                    Dictionary<string, int> stops = new Dictionary<string, int>();
                    // Walks one full cycle, day by day.
                    for (int d = 0; d < p.Cycle; d++)
                    {
                        FefCaravanRoutes.State s = FefCaravanRoutes.Where(p, d);
                        if (s.At != null)
                        {
                            // TryGetValue leaves count at 0 for a town not yet seen, so its first
                            // visit stores 1.
                            stops.TryGetValue(s.At, out int count);
                            stops[s.At] = count + 1;
                            // The day after a stop must be on the road from that town to NextStop
                            // for the same day.
                            FefCaravanRoutes.State next = FefCaravanRoutes.Where(p, d + 1);
                            E(next.OnRoad && next.From == s.At && next.To == FefCaravanRoutes.NextStop(p, d),
                                "leaving " + s.At + " for the wrong place");
                        }
                        else
                        {
                            // A road day must have two distinct, non-null ends.
                            E(s.From != null && s.To != null && s.From != s.To, "on the road from nowhere");
                            // Each road leg lasts one day: the next day must be at the town it was
                            // heading for.
                            E(FefCaravanRoutes.Where(p, d + 1).At == s.To, "the road from " + s.From + " doesn't arrive at " + s.To);
                        }
                        // Position must repeat after exactly Cycle days.
                        FefCaravanRoutes.State twice = FefCaravanRoutes.Where(p, d + p.Cycle);
                        E(twice.At == s.At && twice.From == s.From && twice.To == s.To, "the round doesn't repeat");
                    }
                    // Each stop must be visited on exactly one day per round; n stays 0 for a town
                    // never reached, so the message shows it.
                    foreach (string t in p.Stops)
                    {
                        stops.TryGetValue(t, out int n);
                        E(stops.ContainsKey(t) && stops[t] == 1, t + " visited " + n + " days a round");
                    }
                    // A negative day must still give a valid state, either at a town or on the
                    // road.
                    E(FefCaravanRoutes.Where(p, -3).At != null || FefCaravanRoutes.Where(p, -3).OnRoad,
                        "a day before zero breaks the round");
                }
                // Indents the multi-line caravan summary.
                Log("  " + FefCaravanRoutes.Text().Replace("\n", "\n  "));
            }, 0.1f);

            // --- FefNightBazaar: open by night, gone by day -----------------------
            yield return Step("v170 night market: open by night, gone by day", () =>
            {
                // OpenAt must be true from 0.74 through midnight to 0.20, so the opening edge lies
                // between 0.70 and 0.74.
                E(FefNightBazaar.OpenAt(0.80f) && FefNightBazaar.OpenAt(0.95f) && FefNightBazaar.OpenAt(0f)
                    && FefNightBazaar.OpenAt(0.20f) && FefNightBazaar.OpenAt(0.74f), "closed at night");
                // OpenAt must be false from 0.24 through 0.70, so the closing edge lies between
                // 0.20 and 0.24.
                E(!FefNightBazaar.OpenAt(0.26f) && !FefNightBazaar.OpenAt(0.50f) && !FefNightBazaar.OpenAt(0.70f)
                    && !FefNightBazaar.OpenAt(0.24f), "open by day");
                // Three places differ only in site or ambience: a calm town market must fit, while
                // a ruin site and a plague ambience must not.
                Realm market = new Realm { Seed = "zz170n", AnchorMode = "float", Site = new RSite { Id = "market", Kind = "town" },
                    Amb = new RAmb { Id = "calm" }, Layout = new RLayout { R = 60 } };
                Realm crypt = new Realm { Seed = "zz170c", AnchorMode = "float", Site = new RSite { Id = "crypt", Kind = "ruin" },
                    Amb = new RAmb { Id = "calm" }, Layout = new RLayout { R = 60 } };
                Realm plague = new Realm { Seed = "zz170p", AnchorMode = "float", Site = new RSite { Id = "market", Kind = "town" },
                    Amb = new RAmb { Id = "plague" }, Layout = new RLayout { R = 60 } };
                E(FefNightBazaar.Fits(market) && !FefNightBazaar.Fits(crypt) && !FefNightBazaar.Fits(plague),
                    "the wrong places have night markets");
                // Saved and restored because Open reads the hour through FefSchedule's hook.
                float wasTest = FefSchedule.TestFrac;
                try
                {
                    // A forced hour of 0.85 falls inside the open span above, so the market must
                    // be open.
                    FefSchedule.TestFrac = 0.85f;
                    E(FefNightBazaar.Open(market), "not open at the test night");
                    FefSchedule.TestFrac = 0.50f;
                    // At a forced noon, Open must equal FefNightMarket.TestNight, so it is true by
                    // day only when that flag is set.
                    E(FefNightBazaar.Open(market) == FefNightMarket.TestNight, "open at the test noon");
                }
                finally { FefSchedule.TestFrac = wasTest; }
            }, 0.1f);

            // --- FefV170Trade: the escort's job, signing on to a caravan ----------
            yield return Step("v170 escort: sign on, set out, step down", () =>
            {
                // The player's stored escort value, defaulting to "", is saved so the test leaves
                // the player's real job as it was.
                string wasJob = CD.Get(player, "fef_escort", "");
                try
                {
                    // Cleared so the first sign-on starts with no job held.
                    CD.Set(player, "fef_escort", "");
                    // Two towns give exactly one plan, as checked earlier, so index 0 is present.
                    FefCaravanRoutes.Plan route = FefCaravanRoutes.Make(new[] { "zz170a", "zz170b" }, "t170e")[0];
                    // The job must record the caravan's name and the starting town, and its Dest
                    // must be one of the route's stops.
                    string msg = FefV170Trade.SignOn(player, route, "zz170a");
                    FefV170Trade.EscortJob job = FefV170Trade.Escort(player);
                    Log("  " + msg);
                    E(job != null && job.Caravan == route.Name && job.From == "zz170a" && route.Stops.Contains(job.Dest),
                        "signing on didn't take the job");
                    // Signing on to the same route from the same town while holding the job must
                    // drop it.
                    string same = FefV170Trade.SignOn(player, route, "zz170a");
                    E(FefV170Trade.Escort(player) == null, "signing on twice didn't step down (" + same + ")");
                    // Takes the job again so that OnJourney has one to act on.
                    FefV170Trade.SignOn(player, route, "zz170a");
                    // A journey to the job's own destination must return a message naming the
                    // route and keep the job.
                    string refused = FefV170Trade.OnJourney(player, FefV170Trade.Escort(player).Dest);
                    Log("  road: " + refused);
                    E(refused != null && refused.Contains(route.Name) && FefV170Trade.Escort(player) != null,
                        "the journey there didn't start the escort");
                    // Quit must return the text passed to it and leave no job.
                    E(FefV170Trade.Quit(player, "x") == "x" && FefV170Trade.Escort(player) == null, "couldn't step down");
                    FefV170Trade.SignOn(player, route, "zz170a");
                    // A journey to any other place must drop the job.
                    FefV170Trade.OnJourney(player, "somewhere else");
                    E(FefV170Trade.Escort(player) == null, "going elsewhere kept the job");
                }
                finally { CD.Set(player, "fef_escort", wasJob); FefV170Trade.Quit(player, "");
                    CD.Set(player, "fef_escort", wasJob); }
            }, 0.1f);

            // --- FefWorkAnim / FefSchedule.Status: folk at their work --------------
            yield return Step("v170 town work: the rig's animations", () =>
            {
                // Takes the first Animator found in the player's hierarchy; the work animations
                // are checked against that rig.
                Animator anim = player.GetComponentInChildren<Animator>();
                E(anim != null, "no animator on the player body");
                List<string> have = new List<string>();
                // For each trade, at least one of its candidate animation names must exist on the
                // animator.
                foreach (string trade in new[] { "farmer", "miner", "woodcutter", "guard", "smith" })
                {
                    List<string> got = FefWorkAnim.Candidates(trade, "")
                        .Where(n => FefWorkAnim.Has(anim, n)).ToList();
                    have.Add(trade + ": " + (got.Count > 0 ? string.Join("/", got) : "none"));
                    E(got.Count > 0, trade + " has no animation on the player rig");
                }
                // Logs the attack names for two item names and the forge use value, for reading
                // alongside the checks.
                Log("  " + string.Join("; ", have) + "; hoe attack '" + FefWorkAnim.AttackOf("Hoe")
                    + "', pickaxe '" + FefWorkAnim.AttackOf("PickaxeAntler") + "', forge use " + FefWorkAnim.ForgeUse());
                // Smiths need a "crafting" animation and a non-zero forge use value.
                E(FefWorkAnim.Has(anim, "crafting") && FefWorkAnim.ForgeUse() != 0, "no forge animation for smiths");
                // Has must reject a name the animator lacks, or the checks above would prove
                // nothing.
                E(!FefWorkAnim.Has(anim, "no_such_trigger_170"), "the animator says it has everything");
                // Indents the multi-line schedule status.
                Log("  " + FefSchedule.Status().Replace("\n", "\n  "));
            }, 0.1f);

            // --- FefPenAnimals / FefSideSites: the place you're in ----------------
            yield return Step("v170 the place you're in: pens and side sites", () =>
            {
                // When the player is outside any place the step logs and returns early without
                // failing.
                FefRealmBuild.Instance here = FefRealm.InstanceAt(player.transform.position);
                if (here == null) { Log("  (not in a Realm Forge place: nothing to check)"); return; }
                // The pens lie inside the place, and are the same every time.
                List<FefPenAnimals.Pen> pens = FefPenAnimals.Pens(here), again2 = FefPenAnimals.Pens(here);
                // Two calls must give the same pens in the same order, compared pair by pair on
                // prefab and centre.
                E(pens.Count == again2.Count && pens.Zip(again2, (a, b) => a.Prefab == b.Prefab && a.Centre == b.Centre)
                    .All(z => z), "the pens moved");
                // The x, y of each pen's centre, measured from zero, must lie within the layout
                // radius R.
                foreach (FefPenAnimals.Pen pen in pens)
                    E(new Vector2(pen.Centre.x, pen.Centre.y).magnitude < here.Realm.Layout.R, "a pen outside the place");
                // Side sites must also come out the same on both calls, matched pair by pair on
                // kind and position.
                List<FefSideSites.Site> sides = FefSideSites.Sites(here), again3 = FefSideSites.Sites(here);
                E(sides.Count == again3.Count && sides.Zip(again3, (a, b) => a.Kind == b.Kind && a.At == b.At)
                    .All(z => z), "the side sites moved");
                // Logs the place name with each pen's count and prefab, then the side site names.
                Log("  " + here.Realm.Name + ": pens " + string.Join(", ", pens.Select(p => p.Count + " " + p.Prefab))
                    + "; side sites " + string.Join(", ", sides.Select(s => s.Name)));
            }, 0.1f);

            // The last step only logs the pass message.
            yield return Step("v170 done", () => Log("  v170 passed"), 0.1f);
        }
    }
}
