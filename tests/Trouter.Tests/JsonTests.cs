using System.Collections.Generic;
using System.Globalization;
using Common.Json;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>The lenient JSON reader and writer, and string escaping.</summary>
    public sealed class JsonTests
    {
        public sealed class Allocation
        {
            public string Id { get; set; }

            public long Ttl { get; set; }

            public List<string> Urls { get; set; }
        }

        [Fact]
        public void ParseThenWrite_GivesTheSameJson()
        {
            const string json = "{\"a\":1,\"b\":[true,null,\"x\\n\\\"y\\\"\",-2],\"c\":{\"d\":{\"e\":[[\"f\"]]}}}";

            JsonObject parsed = JsonParser.Parse(json);

            Assert.Equal(json, parsed.ToString());
            Assert.Equal(json, JsonParser.Serialize(parsed));
        }

        [Fact]
        public void ParseThenWrite_KeepsEmptyArraysAndDecimalPointsUnderACommaCulture()
        {
            const string json = "{\"a\":[],\"b\":1.5}";
            CultureInfo saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(json, JsonParser.Parse(json).ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void ParseIntoType_FillsPropertiesAndLists()
        {
            var allocation = JsonParser.Parse<Allocation>("{ \"Id\" : \"c1\", \"Ttl\": 3600, \"Urls\": [\"https://a\", \"https://b\"], \"Other\": 1 }");

            Assert.Equal("c1", allocation.Id);
            Assert.Equal(3600, allocation.Ttl);
            Assert.Equal(new[] { "https://a", "https://b" }, allocation.Urls);
            Assert.Equal("{\"Id\":\"c1\",\"Ttl\":3600,\"Urls\":[\"https://a\",\"https://b\"]}", JsonParser.Serialize(allocation));
        }

        [Theory]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":1")]
        [InlineData("\"scalar\"")]
        [InlineData("[[[[[[[[[1]]]]]]]]]")]
        public void InvalidJson_ParsesToNull(string json)
        {
            Assert.Null(JsonParser.Parse(json));
            Assert.False(JsonParser.IsValidJson(json));
        }

        [Fact]
        public void EncodeThenDecode_GivesTheText_AndEscapesWhatJsonNeeds()
        {
            const string text = "a\"b\\c\r\n\t\u0001é/";

            string encoded = JsonEncoder.Encode(text);

            Assert.Equal("a\\\"b\\\\c\\r\\n\\t\\u0001é/", encoded);
            Assert.Equal(text, JsonEncoder.Decode(encoded));
            Assert.Equal("A/", JsonEncoder.Decode("\\u0041\\/"));
            Assert.Same("plain", JsonEncoder.Encode("plain"));
        }
    }
}
