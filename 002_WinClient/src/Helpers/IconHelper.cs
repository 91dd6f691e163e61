/*
 * WPF attached properties that hold a DrawingImage for each visual state of an element: a base
 * Icon plus focused, mouse-over and pressed variants. Each property pairs a static getter and
 * setter. The getters return null for a null element, and the setters do nothing for one. The
 * three state getters fall back to the base Icon when their own value is unset, so an element only
 * needs the states that differ. The class has only static members, even though it derives from
 * DependencyObject.
 */
using System.Windows;
using System.Windows.Media;

namespace WinClient.Helpers {
    public class IconHelper: DependencyObject {
        /// <summary>
        /// Base icon with a default of null. The three state getters below use it as their
        /// fallback.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached(
                "Icon",
                typeof(DrawingImage),
                typeof(IconHelper),
                new UIPropertyMetadata(null));

        public static DrawingImage GetIcon(DependencyObject obj) {
            if (obj is null) {
                return null;
            }

            return obj.GetValue(IconProperty) as DrawingImage;
        }

        public static void SetIcon(DependencyObject obj, DrawingImage value) {
            obj?.SetValue(IconProperty, value);
        }

        public static readonly DependencyProperty IconFocusedProperty =
            DependencyProperty.RegisterAttached(
                "IconFocused",
                typeof(DrawingImage),
                typeof(IconHelper),
                new UIPropertyMetadata(null));

        public static DrawingImage GetIconFocused(DependencyObject obj) {
            if (obj is null) {
                return null;
            }

            // The fallback happens only in this getter. The stored IconFocused value stays null,
            // so anything that reads the property directly through GetValue sees null rather than
            // the base icon.
            return obj.GetValue(IconFocusedProperty) as DrawingImage ?? GetIcon(obj);
        }

        public static void SetIconFocused(DependencyObject obj, DrawingImage value) {
            obj?.SetValue(IconFocusedProperty, value);
        }

        public static readonly DependencyProperty IconMouseOverProperty =
            DependencyProperty.RegisterAttached(
                "IconMouseOver",
                typeof(DrawingImage),
                typeof(IconHelper),
                new UIPropertyMetadata(null));

        public static DrawingImage GetIconMouseOver(DependencyObject obj) {
            if (obj is null) {
                return null;
            }

            // Same fallback as GetIconFocused. For example, an element with only Icon set gets
            // that same image back here.
            return obj.GetValue(IconMouseOverProperty) as DrawingImage ?? GetIcon(obj);
        }

        public static void SetIconMouseOver(DependencyObject obj, DrawingImage value) {
            obj?.SetValue(IconMouseOverProperty, value);
        }

        public static readonly DependencyProperty IconPressedProperty =
            DependencyProperty.RegisterAttached(
                "IconPressed",
                typeof(DrawingImage),
                typeof(IconHelper),
                new UIPropertyMetadata(null));

        public static DrawingImage GetIconPressed(DependencyObject obj) {
            if (obj is null) {
                return null;
            }

            // Same fallback as the other state getters: an unset or non-DrawingImage value yields
            // the base Icon.
            return obj.GetValue(IconPressedProperty) as DrawingImage ?? GetIcon(obj);
        }

        public static void SetIconPressed(DependencyObject obj, DrawingImage value) {
            obj?.SetValue(IconPressedProperty, value);
        }
    }
}
