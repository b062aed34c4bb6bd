/*
 * String extension that strips literal backslash escapes, trims, and collapses repeated spaces;
 * null passes through as null.
 */
using System;

namespace CarInfo.Extensions
{
    public static class Strings
    {
        public static string RemoveExtraWhiteSpaces(this string str)
        {
            // The patterns are the two-character sequences backslash-n and backslash-t, not real
            // newline or tab characters; for example a, backslash-n, two spaces, b becomes "a b".
            str = str?.Replace("\\n", "");
            str = str?.Replace("\\t", " ");
            str = str?.Trim();

            while (str != null && str.Contains("  "))
            {
                str = str?.Replace("  ", " ");
            }

            return str;
        }
    }
}
