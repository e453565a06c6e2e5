using System;
using System.Collections.Generic;
using IslandsOfValheim;
using Xunit;

namespace Tests
{
    public class TextsTests
    {
        [Fact]
        public void ParseFlatJsonReadsAFlatObjectAndRefusesAnythingElse()
        {
            Dictionary<string, string> words = Texts.ParseFlatJson("{ \"$iov_a\": \"Line \\\"one\\\"\\n\", \"iov_b\" : \"\\u00c6gir\" }");
            Assert.Equal("Line \"one\"\n", words["$iov_a"]);
            Assert.Equal("Ægir", words["iov_b"]);
            Assert.Throws<FormatException>(() => Texts.ParseFlatJson("{ \"iov_a\": 3 }"));
            Assert.Throws<FormatException>(() => Texts.ParseFlatJson("{ \"iov_a\": \"x\" "));
        }
    }
}
