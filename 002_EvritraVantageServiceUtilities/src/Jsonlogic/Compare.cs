using System;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// Ordering of the values rules compare.
    /// </summary>
    public static class Compare
    {
        /// <summary>
        /// Numbers compare numerically, two strings that both parse as versions compare as
        /// versions (so "1.10" is above "1.9"), other strings ordinally ignoring case, and a bool
        /// with a bool. Anything else, null included, throws <see cref="CompareException"/>.
        /// </summary>
        /// <returns>Less than zero, zero or greater than zero.</returns>
        public static int CompareTo(object value, object other)
        {
            if (value.IsNumeric() && other.IsNumeric())
            {
                return Convert.ToDouble(value).CompareTo(Convert.ToDouble(other));
            }

            if (value is string text && other is string otherText)
            {
                return Version.TryParse(text, out var version) && Version.TryParse(otherText, out var otherVersion)
                    ? version.CompareTo(otherVersion)
                    : string.Compare(text, otherText, StringComparison.OrdinalIgnoreCase);
            }

            if (value is bool flag && other is bool otherFlag)
            {
                return flag.CompareTo(otherFlag);
            }

            throw new CompareException($"Cannot compare '{value ?? "null"}' with '{other ?? "null"}'.");
        }
    }
}
