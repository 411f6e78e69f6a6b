using System;

namespace TeklaBridge
{
    /// <summary>
    /// These calls behave like IndexOf(value, comparison) &gt;= 0, so an empty value always
    /// matches.
    /// </summary>
    internal static class StringExtensions
    {
        /// <summary>Substring test with a chosen StringComparison.</summary>
        public static bool ContainsText(this string str, string value, StringComparison comparison)
            => str.IndexOf(value, comparison) >= 0;
    }
}
