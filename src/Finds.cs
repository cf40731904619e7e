/*
 * Sorts a clipboard string into one FindKind by testing in a fixed order: web link, then number,
 * then code, then long prose, else None. The first test that passes wins. Samples hold one example
 * per kind for the menu's test commands, which index them in enum order.
 */
using System;
using System.Text.RegularExpressions;

namespace TaskbarTails {
    internal enum FindKind { None, Link, Number, Code, LongText }

    internal static class Finds {
        public static readonly string[] Samples = {
            "https://example.org/woodland",
            "-1,024.5",
            "if (crumbs > 0) { stash(crumbs); }",
            "Every evening, a little raccoon walked the entire length of the old stone wall. He counted mossy stones, inspected beetles, and always found his way home in time for a biscuit."
        };
        /// <summary>
        /// Accepts an optional sign, plain or comma-grouped digits with an optional fraction, an
        /// optional exponent and a trailing percent, or a hex literal. For example, "-1,024.5"
        /// matches through the grouped-digits branch.
        /// </summary>
        private static readonly Regex numeric = new Regex(@"^[+-]?(?:(?:\d+|\d{1,3}(?:,\d{3})+)(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?%?$|^0[xX][0-9a-fA-F]+$",
            RegexOptions.CultureInvariant);
        private static readonly Regex code = new Regex(
            @"```|(?:^|\n)\s*(?:(?:public|private|protected|static|async|class|struct|interface|enum|def|function|import|using|package|namespace|#include|from)\s+[\w.<""']+.*[;:{(>]|(?:const|let|var|int|string|bool|double|float|char)\s+\w+\s*=|(?:if|while|for|switch|catch)\s*\(|(?:def|class)\s+\w+.*:|(?:import|from)\s+[\w.]+(?:\s+import\s+\w+)?\s*(?:$|\n)|(?:return|throw)\s+.+;|(?:SELECT|INSERT|UPDATE|DELETE)\b.*\b(?:FROM|INTO|SET)\b|[\w.]+\s*\([^)\n]*\)\s*;?\s*(?:$|\n)|(?:<[\w-]+(?:\s[^>]*)?>).*</[\w-]+>|\{\s*""[^""]+""\s*:)|=>\s*(?:\{|[\w.(])|\b\w+\s*=\s*[^=\n]+(?:;|$)|[{}]\s*(?:\n|;|$).*[;:]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static FindKind Classify(string value) {
            if (String.IsNullOrWhiteSpace(value)) return FindKind.None;
            string text = value.Trim();
            Uri u;
            string candidate = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + text : text;
            if (text.Length < 8192 && text.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) < 0 &&
                Uri.TryCreate(candidate, UriKind.Absolute, out u) && !String.IsNullOrEmpty(u.Host) &&
                (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) return FindKind.Link;
            if (text.Length < 256 && numeric.IsMatch(text)) return FindKind.Number;
            if (code.IsMatch(text)) return FindKind.Code;
            // Text that matches nothing counts only once it reaches 160 characters.
            return text.Length < 160 ? FindKind.None : FindKind.LongText;
        }
    }
}
