// Stands in for Windows' WinRT API of namespace Windows.System.UserProfile on machines without Windows:
// the user's languages and home region, taken from the POSIX locale variables LANGUAGE and LANG.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        /// <summary>
        /// The LANGUAGE list (e.g. "de_DE:en" gives de-DE, en), or else the language of LANG;
        /// empty for C, POSIX or no LANG.
        /// </summary>
        public static IReadOnlyList<string> Languages
        {
            get
            {
                string language = Environment.GetEnvironmentVariable("LANGUAGE");
                if (!string.IsNullOrEmpty(language))
                {
                    return language.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(name => name.Replace('_', '-'))
                        .ToArray();
                }

                string locale = Locale();
                if (locale.Length == 0 || locale == "C" || locale == "POSIX")
                {
                    return new string[0];
                }

                return new[] { locale.Replace('_', '-') };
            }
        }

        /// <summary>
        /// The territory of LANG (e.g. "de_DE.UTF-8" gives DE); throws when LANG names none.
        /// </summary>
        public static string HomeGeographicRegion
        {
            get
            {
                string locale = Locale();
                int separator = locale.IndexOf('_');
                if (separator < 0 || separator == locale.Length - 1)
                {
                    throw new InvalidOperationException("LANG names no territory.");
                }

                return locale.Substring(separator + 1);
            }
        }

        // LANG without its codeset and modifier: "de_DE.UTF-8" and "de_DE@euro" give "de_DE".
        private static string Locale()
        {
            string lang = Environment.GetEnvironmentVariable("LANG") ?? string.Empty;
            int end = lang.IndexOfAny(new[] { '.', '@' });
            return end < 0 ? lang : lang.Substring(0, end);
        }
    }
}
