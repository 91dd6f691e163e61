/*
 * Builds a one-paragraph FlowDocument from a string. The text between links becomes plain runs,
 * and each markdown link becomes a hyperlink in the same order.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace WinClient.Converters
{
    /// <summary>
    /// Turns message text into a FlowDocument; markdown links [text](url) become hyperlinks that
    /// raise NavigationCommands.GoToPage with the url.
    /// </summary>
    [ValueConversion(typeof(string), typeof(FlowDocument))]
    public class MessageToFlowDocumentConverter : IValueConverter
    {
        /// <summary>
        /// Group 1 is the link text, which cannot contain ']'. Group 2 is the url, which cannot
        /// contain ')' or whitespace.
        /// </summary>
        private static readonly Regex Link = new(@"\[([^\]]+)\]\(([^)\s]+)\)");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value gives a document holding one empty run.
            var text = value as string ?? string.Empty;
            var paragraph = new Paragraph();
            var position = 0;
            // The matches do not overlap and come in order, so position only moves forward. For
            // "See [help](page) now" this adds "See ", then a hyperlink "help" whose parameter is
            // "page", and the last line adds " now".
            foreach (Match match in Link.Matches(text))
            {
                paragraph.Inlines.Add(new Run(text.Substring(position, match.Index - position)));
                paragraph.Inlines.Add(new Hyperlink(new Run(match.Groups[1].Value))
                {
                    Command = NavigationCommands.GoToPage,
                    CommandParameter = match.Groups[2].Value,
                });
                position = match.Index + match.Length;
            }

            paragraph.Inlines.Add(new Run(text.Substring(position)));
            return new FlowDocument(paragraph) { PagePadding = new System.Windows.Thickness(0) };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
