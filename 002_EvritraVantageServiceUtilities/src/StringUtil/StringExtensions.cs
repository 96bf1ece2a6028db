/*
 * Null-tolerant string helpers. A culture-aware Contains, two regex strippers limited to 200 ms
 * each, and an XML well-formedness check.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;


namespace Evritra.VantageService.Utilities.StringUtil
{
    public static class StringExtensions
    {
        /// <summary>
        /// Throws on a null source or toCheck. An empty toCheck gives true.
        /// </summary>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source.IndexOf(toCheck, comp) >= 0;
        }

        public static string Sanitize(this string text)
        {
            if (text == null)
            {
                return null;
            }

            try
            {
                // Keeps word characters, dot, @, hyphen, underscore, plus and space, so "a<b>c!"
                // becomes "abc". A regex timeout gives an empty string rather than partly cleaned
                // text.
                return Regex.Replace(text, @"[^\w\.@\-_\+ ]", string.Empty, RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string RemoveAllWhiteSpace(this string text)
        {
            if (text == null)
            {
                return null;
            }

            try
            {
                return Regex.Replace(text, @"\s+", string.Empty, RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gives false for any load failure, including null or empty text.
        /// </summary>
        public static bool IsXmlString(this string text)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(text);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
