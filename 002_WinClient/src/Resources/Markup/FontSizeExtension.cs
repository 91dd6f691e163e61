namespace WinClient.Resources.Markup
{
    /// <summary>
    /// Binding source for the font sizes XAML shares.
    /// </summary>
    public class FontSizeExtension
    {
        public static FontSizeExtension Instance { get; } = new();

        public double OverlayFontSize => 18;
    }
}
