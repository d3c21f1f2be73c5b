/*
 * Builds and cleans the strings that make up rule and type names, with no shared state.
 * BuildRuleName joins a lead made of originator and category code with the non-empty token values,
 * wraps a type-mark value in parentheses and always ends the result with "-". ComposeTypeName
 * strips that one trailing dash and appends a sanitized suffix. The other helpers each normalise
 * one piece: comma token lists, the separator, function words or integers turned into short codes,
 * and prefixes or dotted segments cut from marks.
 */
using System.Collections.Generic;

namespace FenbeVel
{
    public static class AQPropertiesNaming
    {
        public static string ComposeTypeName(string ruleName)
        {
            return ComposeTypeName(ruleName, null);
        }

        /// <summary>
        /// Only one trailing "-" is removed, so "AB-WL_(12)-" with suffix "x" gives "AB-WL_(12)-x".
        /// A null or blank suffix sanitizes to "" and the cleaned rule name comes back alone.
        /// </summary>
        public static string ComposeTypeName(string ruleName, string suffix)
        {
            if (string.IsNullOrEmpty(ruleName)) return "";
            string clean;
            if (ruleName.EndsWith("-")) clean = ruleName.Substring(0, ruleName.Length - 1);
            else clean = ruleName;
            suffix = SanitizeTypeName(suffix);
            if (!string.IsNullOrEmpty(suffix)) return clean + "-" + suffix;
            return clean;
        }

        /// <summary>
        /// Trims, drops every blocked character, then trims again, because removing a character can
        /// leave whitespace at an edge: " a :" becomes "a " and then "a".
        /// </summary>
        public static string SanitizeTypeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            char[] blocked = "\\:{}[]|;<>?`~".ToCharArray();
            System.Text.StringBuilder b = new System.Text.StringBuilder((value.Trim()).Length);
            string t = value.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (System.Array.IndexOf(blocked, ch) < 0) b.Append(ch);
            }
            return b.ToString().Trim();
        }

        /// <summary>
        /// RemoveEmptyEntries does not drop whitespace-only entries, so the Length filter after
        /// Trim removes them: "a, ,b,,c " gives ["a","b","c"], and null gives an empty list.
        /// </summary>
        public static List<string> SplitTokens(string tokens)
        {
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select((tokens ?? "").Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries), s => s.Trim()),
                s => s.Length > 0));
        }

        /// <summary>
        /// Only an exact "_" is kept; null or any other value falls back to "-".
        /// </summary>
        public static string SeparatorOf(string separator)
        {
            return separator == "_" ? "_" : "-";
        }

        /// <summary>
        /// Originator and category code are always joined with "-", whatever separator the rule
        /// uses; if only one is non-blank it is returned alone.
        /// </summary>
        public static string Lead(string originator, string categoryCode)
        {
            string o = (originator ?? "").Trim();
            string c = (categoryCode ?? "").Trim();
            if (!string.IsNullOrEmpty(o) && !string.IsNullOrEmpty(c)) return o + "-" + c;
            return o.Length > 0 ? o : c;
        }

        /// <summary>
        /// Matches "type mark" or "typemark" after trimming, in any case.
        /// </summary>
        public static bool IsTypeMarkToken(string key)
        {
            string k = (key ?? "").Trim().ToLowerInvariant();
            return k == "type mark" || k == "typemark";
        }

        public static string WrapTypeMarkValue(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            return IsTypeMarkToken(key) ? "(" + value + ")" : value;
        }

        /// <summary>
        /// Example: originator "AB", category "WL", separator "_", keys ["Type Mark","Width"],
        /// values ["12","200"] give "AB-WL_(12)_200-". Empty values are skipped, and extra keys or
        /// values past the shorter list are ignored. With auto mode off the result is "".
        /// </summary>
        public static string BuildRuleName(string originator, string categoryCode, string separator, List<string> tokenKeys, List<string> tokenValues, bool autoMode)
        {
            if (!autoMode) return "";

            string sep = SeparatorOf(separator);
            List<string> parts = new List<string>();
            int n = System.Math.Min(tokenKeys == null ? 0 : tokenKeys.Count, tokenValues == null ? 0 : tokenValues.Count);
            for (int i = 0; i < n; i++)
            {
                string val = tokenValues[i];
                if (string.IsNullOrEmpty(val)) continue;
                parts.Add(WrapTypeMarkValue(tokenKeys[i], val));
            }

            string lead = Lead(originator, categoryCode);
            string body = string.Join(sep, parts);
            string joined;
            if (string.IsNullOrEmpty(lead)) joined = body;
            else if (string.IsNullOrEmpty(body)) joined = lead;
            else joined = lead + sep + body;
            // The dash is appended even when lead and body are both empty, so that case returns
            // "-".
            return joined + "-";
        }

        /// <summary>
        /// Integers 0 to 5 map to fixed codes; any other value gives "".
        /// </summary>
        public static string FunctionCodeFromInteger(int value)
        {
            switch (value)
            {
                case 0: return "INT";
                case 1: return "EXT";
                case 2: return "FND";
                case 3: return "RET";
                case 4: return "SOF";
                case 5: return "CR";
                default: return "";
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins, so text containing both "ext" and
        /// "int" gives "EXT". Unmatched input is returned unchanged, not lowercased, and null stays
        /// null.
        /// </summary>
        public static string MapFunctionToCode(string val)
        {
            string v = (val ?? "").ToLowerInvariant();
            if (v.Contains("ext")) return "EXT";
            if (v.Contains("int")) return "INT";
            if (v.Contains("found") || v.Contains("fnd")) return "FND";
            if (v.Contains("retain") || v.Contains("ret")) return "RET";
            if (v.Contains("soffit") || v.Contains("sof")) return "SOF";
            if (v.Contains("core")) return "CR";
            return val;
        }

        /// <summary>
        /// Returns the text after the last '.': "A.B.12" gives "12". With no dot, or a dot as the
        /// last character ("12."), the whole mark is returned.
        /// </summary>
        public static string ExtractMarkCode(string mark)
        {
            if (string.IsNullOrEmpty(mark)) return "";
            int idx = mark.LastIndexOf('.');
            return (idx > -1 && idx < mark.Length - 1) ? mark.Substring(idx + 1) : mark;
        }

        public static string CleanVntPrefix(string value) => CleanPrefix(value, "VNT-");

        public static string CleanObrinixPrefix(string value) => CleanPrefix(value, "OBRINIX-");

        /// <summary>
        /// The prefix check ignores case. The value is then split on every '-': more than two
        /// segments drops the first two ("VNT-01-Wall" gives "Wall"), and exactly two returns the
        /// second. Values without the prefix come back unchanged.
        /// </summary>
        private static string CleanPrefix(string value, string prefix)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = value.Split('-');
                if (parts.Length > 2) return string.Join("-", System.Linq.Enumerable.Skip(parts, 2));
                if (parts.Length == 2) return parts[1];
            }
            return value;
        }
    }
}
