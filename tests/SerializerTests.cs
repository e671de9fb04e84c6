/*
 * Checks that Serializer round-trips an object, returns null for null input in both directions,
 * and falls back to the type's default for bytes it cannot read.
 */
using System;
using System.Collections.Generic;
using MineRia;
using Xunit;

namespace Tests
{
    public class SerializerTests
    {
        [Serializable]
        public class Sample
        {
            public string Name;
            public List<int> Values;
        }

        [Fact]
        public void RoundTripsAnObjectAndGivesDefaultsForNullOrBadBytes()
        {
            TestLog.UseNewFolder(ErrorLogType.eException);
            var bytes = Serializer.Serialize(new Sample { Name = "abc", Values = new List<int> { 1, 2 } });
            var back = Serializer.Deserialize<Sample>(bytes);
            Assert.Equal("abc", back.Name);
            Assert.Equal(new[] { 1, 2 }, back.Values);

            Assert.Null(Serializer.Serialize<Sample>(null));
            Assert.Null(Serializer.Deserialize<Sample>(null));
            // Three arbitrary bytes don't deserialize to an int, so 0 comes back and an exception
            // line is written to the fresh log folder.
            Assert.Equal(0, Serializer.Deserialize<int>(new byte[] { 1, 2, 3 }));
            Assert.Contains("Exception: ", TestLog.Read());
        }
    }
}
