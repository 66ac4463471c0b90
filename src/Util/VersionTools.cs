/*
 * Orders two dot-separated version strings and returns a negative, zero or positive number like a
 * comparer. Segments are compared left to right: empty segments sort below non-empty ones,
 * non-numeric below numeric, two non-numeric ones by case-insensitive ordinal text, and two
 * numeric ones by value. The first differing segment decides. If one string runs out first, the
 * segment counts decide.
 */
using System;

namespace Fine.Proxima.GuiTest.Util {
    internal static class VersionTools {
        internal static int CompareVersionStr (string version1, string version2) {
            int result;
            // A null version sorts below any non-null one, and two nulls are equal.
            if (version1 == null && version2 == null) result = 0;
            else if (version1 == null) result = -1;
            else if (version2 == null) result = 1;
            else {
                var subparts1 = version1.Split ('.');
                var subparts2 = version2.Split ('.');
            
                // The loop has no bound of its own and ends only through one of the breaks below.
                for (var index = 0; ; index++) {
                    if (index >= subparts1.Length || index >= subparts2.Length) {
                        // All shared segments are equal here, so the version with more segments is
                        // greater. "1.2" against "1.2.0" gives 2 - 3 = -1, even though the extra
                        // segment is zero.
                        result = subparts1.Length - subparts2.Length;
                        break;
                    }
            
                    var isEmpty1 = string.IsNullOrEmpty (subparts1 [index]);
                    var isEmpty2 = string.IsNullOrEmpty (subparts2 [index]);
                    // Equal empty segments, as in "1..2", are skipped like equal values.
                    if (isEmpty1 && isEmpty2) continue;
                    if (isEmpty1) {
                        result = -1;
                        break;
                    }
                    if (isEmpty2) {
                        result = 1;
                        break;
                    }
            
                    var asInt1 = TryParseAsInt (subparts1 [index]);
                    var asInt2 = TryParseAsInt (subparts2 [index]);
                    if (asInt1 == null && asInt2 == null) {
                        // Text segments compare case-insensitively, so "1.RC" equals "1.rc".
                        var asString = string.Compare (subparts1 [index], subparts2 [index], StringComparison.OrdinalIgnoreCase);
                        if (asString == 0) continue;
                        result = asString;
                        break;
                    }
                    // A text segment sorts below a numeric one, so "1.beta" is less than "1.0".
                    if (asInt1 == null) {
                        result = -1;
                        break;
                    }
                    if (asInt2 == null) {
                        result = 1;
                        break;
                    }
                    if (asInt1.Value == asInt2.Value) continue;
                    // The result is the difference of the values, not just its sign. "1.10"
                    // against "1.9" gives 1, and "3" against "1" gives 2.
                    result = asInt1.Value - asInt2.Value;
                    break;
                }
            }        
            return result;
        }
        
        /// <summary>
        /// Returns null for a null or non-integer segment, which lets the caller tell text segments
        /// from numeric ones.
        /// </summary>
        static int? TryParseAsInt (string value) {
            if (value == null) return null;
            if (int.TryParse (value, out var intValue)) return intValue;
            return null;
        }
    }
}
