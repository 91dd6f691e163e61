using System.Windows.Media;

namespace WinClient.Helpers {
    public static class BrushExtensions {
        /// <summary>
        /// The brush's colour with the brush's opacity folded into its alpha.
        /// </summary>
        public static Color ToColor(this SolidColorBrush brush) {
            var color = brush.Color;
            color.A = (byte)(color.A * brush.Opacity);
            return color;
        }
    }
}
