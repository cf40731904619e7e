/*
 * A table of Finds.Classify cases. http(s) and www text counts as a link, but ftp does not. Signs,
 * grouping commas, decimals, exponents, percents and hex count as numbers, but "1,02" does not.
 * Code-like text counts as code, while blank and null input give None.
 */
using Xunit;

namespace TaskbarTails.Tests {
    public class FindsTests {
        [Theory]
        [InlineData("https://example.org/woodland", "Link")]
        [InlineData("www.example.org", "Link")]
        [InlineData("ftp://example.org/file", "None")]
        [InlineData("-1,024.5", "Number")]
        [InlineData("6.02e23", "Number")]
        [InlineData("45%", "Number")]
        [InlineData("0x1F", "Number")]
        [InlineData("1,02", "None")]
        [InlineData("if (crumbs > 0) { stash(crumbs); }", "Code")]
        [InlineData("just a biscuit", "None")]
        [InlineData("  ", "None")]
        [InlineData(null, "None")]
        public void ClassifiesEachKind(string text, string kind) {
            Assert.Equal(kind, Finds.Classify(text).ToString());
        }

        [Fact]
        public void PlainTextCountsFrom160Characters() {
            // 27 five-letter words with 26 spaces make 161 characters, enough to test the cut
            // between 159 (None) and 160 (LongText).
            string text = string.Join(" ", System.Linq.Enumerable.Repeat("acorn", 27));
            Assert.Equal(FindKind.None, Finds.Classify(text.Substring(0, 159)));
            Assert.Equal(FindKind.LongText, Finds.Classify(text.Substring(0, 160)));
        }
    }
}
