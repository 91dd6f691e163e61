/*
 * Helpers for pasted text: reading it from clipboard or drag data, and testing for or stripping
 * whitespace.
 */
using System.Linq;
using System.Windows;

namespace WinClient.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The pasted text, or null when the data holds none.
        /// </summary>
        public static string GetString(this IDataObject dataObject)
        {
            // Unicode text is preferred, and plain text is read only when no Unicode text is
            // present.
            return dataObject.GetDataPresent(DataFormats.UnicodeText)
                ? dataObject.GetData(DataFormats.UnicodeText) as string
                : dataObject.GetData(DataFormats.Text) as string;
        }

        public static bool ContainsWhiteSpace(this string value)
        {
            return value.Any(char.IsWhiteSpace);
        }

        public static string RemoveWhitespace(this string value)
        {
            // Every char.IsWhiteSpace character is removed, including tabs and line breaks, so "a
            // b\tc" becomes "abc".
            return new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
