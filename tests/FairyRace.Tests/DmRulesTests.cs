using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The DM's encounter tables (DMG chapter 3, MM challenge ratings) and the AI DM's strict JSON.</summary>
    public class DmRulesTests
    {
        [Fact]
        public void ChallengeRatingsGiveTheMonsterManualXp()
        {
            string[] crs = new[] { "0", "1/8", "1/4", "1/2" }.Concat(Enumerable.Range(1, 30).Select(i => i.ToString())).ToArray();
            int[] xp =
            {
                10, 25, 50, 100, 200, 450, 700, 1100, 1800, 2300, 2900, 3900, 5000, 5900, 7200, 8400, 10000, 11500,
                13000, 15000, 18000, 20000, 22000, 25000, 33000, 41000, 50000, 62000, 75000, 90000, 105000, 120000,
                135000, 155000,
            };
            Assert.Equal(xp, crs.Select(FefDm.CrXp).ToArray());
            Assert.Equal(100, FefDm.CrXp("0.5"));
            Assert.Equal(155000, FefDm.CrXp("31"));
            Assert.Equal(0, FefDm.CrXp("boss"));
        }

        /// <summary>DMG XP thresholds by character level; a party's budget adds up each character's.</summary>
        [Fact]
        public void ThePartysBudgetAddsUpTheDmgThresholds()
        {
            int[,] dmg =
            {
                { 25, 50, 75, 100 }, { 50, 100, 150, 200 }, { 75, 150, 225, 400 }, { 125, 250, 375, 500 },
                { 250, 500, 750, 1100 }, { 300, 600, 900, 1400 }, { 350, 750, 1100, 1700 }, { 450, 900, 1400, 2100 },
                { 550, 1100, 1600, 2400 }, { 600, 1200, 1900, 2800 }, { 800, 1600, 2400, 3600 }, { 1000, 2000, 3000, 4500 },
                { 1100, 2200, 3400, 5100 }, { 1250, 2500, 3800, 5700 }, { 1400, 2800, 4300, 6400 }, { 1600, 3200, 4800, 7200 },
                { 2000, 3900, 5900, 8800 }, { 2100, 4200, 6300, 9500 }, { 2400, 4900, 7300, 10900 }, { 2800, 5700, 8500, 12700 },
            };
            for (int level = 1; level <= 20; level++)
            {
                for (int d = 0; d < 4; d++)
                {
                    Assert.Equal(dmg[level - 1, d], FefDm.Budget(new[] { level }, FefDm.Difficulties[d]));
                }
            }
            Assert.Equal(new[] { "easy", "medium", "hard", "deadly" }, FefDm.Difficulties);
            Assert.Equal(600, FefDm.Budget(new[] { 3, 3, 3, 3 }, "medium"));
            Assert.Equal(25 + 2800, FefDm.Budget(new[] { 0, 25 }, "EASY"));
            Assert.Equal(100, FefDm.Budget(new[] { 2 }, "brutal"));
        }

        /// <summary>DMG encounter multipliers: x1 alone, x1.5 for two, x2 for 3-6, x2.5 for 7-10, x3 for 11-14, x4 beyond.</summary>
        [Theory]
        [InlineData(0, "1", 0)]
        [InlineData(1, "1", 200)]
        [InlineData(2, "1", 600)]
        [InlineData(3, "1/2", 600)]
        [InlineData(6, "1/2", 1200)]
        [InlineData(7, "0", 175)]
        [InlineData(11, "1/4", 1650)]
        [InlineData(15, "1/8", 1500)]
        public void AGroupsXpIsMultipliedByItsSize(int count, string cr, int adjusted)
        {
            var plan = Enumerable.Range(0, count).Select(i => new FefMonsterDef { Cr = cr }).ToList();
            Assert.Equal(adjusted, FefDm.Adjusted(plan));
        }

        /// <summary>What the API sends comes back character for character, keys in order and every escape kept.</summary>
        [Theory]
        [InlineData("{\"type\":\"thinking\",\"thinking\":\"a \\\"b\\\"\\nc\",\"signature\":\"Eq+/=\",\"n\":[1,2.5,-3],\"o\":{\"x\":null}}")]
        [InlineData("{\"z\":1,\"a\":[true,false,null,[],{}],\"esc\":\"q\\\\s\\t\\r\\b\\f\\u0001\",\"big\":12345678901,\"e\":1E+21}")]
        [InlineData("[\"caf\u00e9 \u2014 \U0001F600\",-0.5]")]
        public void StrictJsonWritesBackWhatItRead(string json)
        {
            Assert.Equal(json, FefStrictJson.Write(FefStrictJson.Parse(json)));
        }

        [Fact]
        public void StrictJsonReadsTypesKeyOrderAndEscapes()
        {
            object o = FefStrictJson.Parse(" {\"b\": 2, \"a\": {\"s\": \"x\\u00e9\\ud83d\\ude00\\/\"}, \"l\": [1, \"2\"]} ");
            Assert.Equal(new[] { "b", "a", "l" }, ((Dictionary<string, object>)o).Keys);
            Assert.Equal(2.0, FefStrictJson.Num(o, "b", -1));
            Assert.Equal(-1, FefStrictJson.Num(o, "l", -1));
            Assert.Equal("x\u00e9\U0001F600/", FefStrictJson.Str(FefStrictJson.Dict(o, "a"), "s"));
            Assert.Equal(new List<object> { 1.0, "2" }, FefStrictJson.List(o, "l"));
            Assert.Null(FefStrictJson.Get(o, "missing"));
            Assert.Equal("{\"k\":\"v\",\"n\":[1,2.5]}", FefStrictJson.Write(FefStrictJson.Obj("k", "v", "n", FefStrictJson.Arr(1, 2.5f))));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":[1,2,]}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{a:1}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("[1 2]")]
        [InlineData("[1]]")]
        [InlineData("tru")]
        [InlineData("truex")]
        [InlineData("NaN")]
        [InlineData("01")]
        [InlineData("1.")]
        [InlineData(".5")]
        [InlineData("+1")]
        [InlineData("-")]
        [InlineData("'a'")]
        [InlineData("\"open")]
        [InlineData("\"a\tb\"")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("\"\\u 041\"")]
        public void StrictJsonRejectsWhatIsNotJson(string text)
        {
            Assert.Throws<FormatException>(() => FefStrictJson.Parse(text));
            Assert.Null(FefStrictJson.TryParse(text, out string error));
            Assert.StartsWith("JSON: ", error);
        }
    }
}
