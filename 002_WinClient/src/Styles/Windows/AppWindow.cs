using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinClient.Styles.Windows
{
    /// <summary>
    /// Base of the client windows: borderless chrome from the AppWindowStyle resource, a hide
    /// button that calls <see cref="OnHide"/>, drag-move by the title bar while
    /// <see cref="IsDragMovable"/>, and the type name as Tag, by which windows are found.
    /// </summary>
    public class AppWindow : Window
    {
        public AppWindow()
        {
            Tag = GetType().Name;
            SetResourceReference(StyleProperty, "AppWindowStyle");
        }

        public bool IsDragMovable { get; set; } = true;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild("PART_HideButton") is Button hideButton)
            {
                hideButton.Click += (_, _) => OnHide();
            }

            if (GetTemplateChild("PART_TitleBar") is UIElement titleBar)
            {
                titleBar.MouseLeftButtonDown += (_, e) =>
                {
                    if (IsDragMovable && e.ButtonState == MouseButtonState.Pressed)
                    {
                        DragMove();
                    }
                };
            }
        }

        public virtual void OnHide()
        {
            Hide();
        }
    }
}
