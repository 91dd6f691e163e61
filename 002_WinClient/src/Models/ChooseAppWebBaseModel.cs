/*
 * Base for app-picker view models. It builds a window title from Title plus the split-tunnelling
 * mode. Its save command raises SaveUserChanges and then closes the window passed as the command
 * parameter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows;
using System.Windows.Input;
using WinClient.Common.Enums;

namespace WinClient.Models
{
    public abstract class ChooseAppWebBaseModel : ObservableObject
    {
        public abstract string Title { get; }
        public SplitTunnelingMode? Mode { get; set; }

        public EventHandler<EventArgs> SaveUserChanges;

        public ICommand SaveCommand => new RelayCommand<Window>(SaveChanges);
        public string WindowTitle
        {
            get
            {
                var modeStr = string.Empty;
                if (Mode != null)
                {
                    // With Mode set to BypassVpn the title is "Title (bypass text)", and any other
                    // non-null mode uses the tunnel text. A null Mode leaves Title followed by a
                    // trailing space.
                    modeStr = $"({(Mode == SplitTunnelingMode.BypassVpn ? WinClient.Resources.Localization.BypassVPN : WinClient.Resources.Localization.ByTunnel)})";
                }
                return $"{Title} {modeStr}";
            }
        }

        protected virtual void SaveChanges(Window window)
        {
            SaveUserChanges?.Invoke(this, EventArgs.Empty);
            window?.Close();
        }
    }
}
