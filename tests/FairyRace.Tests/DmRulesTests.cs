using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Rules of group I of ../shared/jobs.md: the DM's encounter tables (job 48: DMG chapter 3, MM challenge ratings)
    /// and the strict JSON the AI DM (job 50) reads and writes.
    /// </summary>
    public class DmRulesTests
    {
        /// <summary>
        /// Monster Manual XP by challenge rating, one row per branch: a named fraction, a decimal below 1,
        /// the table, past the table's end, and a rating that is not a number.
        /// </summary>
        [Theory]
        [InlineData("1/4", 50)]
        [InlineData("0.5", 100)]
        [InlineData("5", 1800)]
        [InlineData("31", 155000)]
        [InlineData("boss", 0)]
        public void ChallengeRatingsGiveTheMonsterManualXp(string cr, int xp)
        {
            Assert.Equal(xp, FefDm.CrXp(cr));
        }

        /// <summary>A party's budget adds up each character's DMG threshold; a level outside 1-20 counts as the nearest, an unknown difficulty as medium.</summary>
        [Fact]
        public void ThePartysBudgetAddsUpTheDmgThresholds()
        {
            Assert.Equal(600, FefDm.Budget(new[] { 3, 3, 3, 3 }, "medium"));
            Assert.Equal(25 + 2800, FefDm.Budget(new[] { 0, 25 }, "EASY"));
            Assert.Equal(100, FefDm.Budget(new[] { 2 }, "brutal"));
        }

        /// <summary>DMG encounter multipliers, one row per arm: none, x1 alone, x1.5 for two, x2 for 3-6, x2.5 for 7-10, x3 for 11-14, x4 beyond.</summary>
        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 200)]
        [InlineData(2, 600)]
        [InlineData(3, 1200)]
        [InlineData(7, 3500)]
        [InlineData(11, 6600)]
        [InlineData(15, 12000)]
        public void AGroupsXpIsMultipliedByItsSize(int count, int adjusted)
        {
            var plan = Enumerable.Range(0, count).Select(i => new FefMonsterDef { Cr = "1" }).ToList();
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

        /// <summary>Spaces between tokens, \u escapes (a surrogate pair too) and \/ are read; keys keep their order.</summary>
        [Fact]
        public void StrictJsonReadsSpacesAndEscapes()
        {
            object o = FefStrictJson.Parse(" {\"b\": 2, \"a\": {\"s\": \"x\\u00e9\\ud83d\\ude00\\/\"}, \"l\": [1, \"2\"]} ");
            Assert.Equal("{\"b\":2,\"a\":{\"s\":\"x\u00e9\U0001F600/\"},\"l\":[1,\"2\"]}", FefStrictJson.Write(o));
        }

        /// <summary>What is not JSON, one row per way the reader refuses it.</summary>
        [Theory]
        [InlineData("")]
        [InlineData("01")]
        [InlineData("{\"a\" 1}")]
        [InlineData("tru")]
        [InlineData("{\"a\":[1,2,]}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("\"a\tb\"")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("1.")]
        public void StrictJsonRejectsWhatIsNotJson(string text)
        {
            Assert.Throws<FormatException>(() => FefStrictJson.Parse(text));
            Assert.Null(FefStrictJson.TryParse(text, out string error));
            Assert.StartsWith("JSON: ", error);
        }
    }
}
