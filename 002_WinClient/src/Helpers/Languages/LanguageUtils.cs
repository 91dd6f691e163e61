using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WinClient.Helpers.Languages
{
    public static class LanguageUtils
    {
        /// <summary>
        /// The languages the app has texts for (Resources/Localization.resx is English,
        /// Localization.de.resx German).
        /// </summary>
        public static ICollection<LanguageItem> SupportedLanguages { get; } = new List<LanguageItem>
        {
            new LanguageItem(LanguageItem.DefaultEnglish.CountryKey),
            new LanguageItem("de")
        };

        /// <summary>
        /// The key of the system's UI language when the app has it, else English.
        /// </summary>
        public static string GetSupportedSystemLanguage()
        {
            return GetSupportedOrDefault(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName).CountryKey;
        }

        /// <summary>
        /// The culture of a supported language key, else English.
        /// </summary>
        public static CultureInfo GetCultureInfoOrDefault(string key)
        {
            return GetSupportedOrDefault(key).Culture;
        }

        private static LanguageItem GetSupportedOrDefault(string key)
        {
            return SupportedLanguages.FirstOrDefault(l => string.Equals(l.CountryKey, key, StringComparison.OrdinalIgnoreCase))
                   ?? LanguageItem.DefaultEnglish;
        }
    }
}
