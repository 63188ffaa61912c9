using System.Collections.Generic;
using FairyRace;
using Xunit;

namespace FairyRace.Tests
{
    public class FefJsonTests
    {
        [Fact]
        public void WrittenJsonParsesBackToTheSameValues()
        {
            var o = new Dictionary<string, object>
            {
                ["name"] = "Realm \"A\"\n",
                ["level"] = 3.5,
                ["tags"] = new List<object> { "x", true, null },
            };
            var back = (Dictionary<string, object>)FefJson.Parse(FefJson.Write(o, true));
            Assert.Equal("Realm \"A\"\n", back["name"]);
            Assert.Equal(3.5, back["level"]);
            Assert.Equal(new List<object> { "x", true, null }, (List<object>)back["tags"]);
        }
    }
}
