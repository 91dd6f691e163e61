using System;

namespace WinClient.Controls
{
    /// <summary>
    /// Text event argument.
    /// </summary>
    public class FilterTextChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Created new event argument.
        /// </summary>
        /// <param name="text">Text.</param>
        public FilterTextChangedEventArgs(string text)
        {
            // Stored as given; null is not rejected.
            Text = text;
        }

        /// <summary>
        /// Returns text.
        /// </summary>
        public string Text { get; set; }
    }
}
