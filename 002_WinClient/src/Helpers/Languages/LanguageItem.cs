/*
 * An observable language entry for a picker. Its identity is the key alone, compared without case,
 * so the culture and the checked state play no part in equality.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinClient.Helpers.Languages
{
    /// <summary>
    /// One language the app can be shown in; CountryKey is the value kept in the config.
    /// </summary>
    public class LanguageItem : ObservableObject, IEquatable<LanguageItem>
    {
        private bool _isChecked;

        public static LanguageItem DefaultEnglish { get; } = new LanguageItem("en");

        public LanguageItem(string countryKey)
        {
            CountryKey = countryKey;
            // A key that is not a known culture name makes the CultureInfo constructor throw.
            Culture = new CultureInfo(countryKey);
        }

        public string CountryKey { get; }

        public CultureInfo Culture { get; }

        /// <summary>
        /// This is the language's name in its own language, for example "Deutsch" for "de".
        /// </summary>
        public string Name => Culture.NativeName;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }

        public bool Equals(LanguageItem other)
        {
            // "DE" and "de" are equal.
            return other != null && string.Equals(CountryKey, other.CountryKey, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LanguageItem);
        }

        public override int GetHashCode()
        {
            // The hash ignores case so that it stays consistent with Equals.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(CountryKey);
        }
    }
}
