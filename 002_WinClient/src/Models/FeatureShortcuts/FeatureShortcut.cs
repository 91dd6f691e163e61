/*
 * Base class of a main window tile. It holds the tile's colour and text, a pop-up flag, and a
 * click command that toggles the pop-up by default. Saved settings and changed protocol settings
 * both reach it through the weak messenger, and each calls the subclass's Update, so every tile
 * reads its state again.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using WinClient.Messages;

namespace WinClient.Models.FeatureShortcuts
{
    /// <summary>
    /// A tile of the main window that shows the state of one feature; a click opens its pop-up.
    /// The state is read again whenever the settings are saved.
    /// </summary>
    public abstract class FeatureShortcut : ObservableObject
    {
        private FeatureStatusColor _status;
        private FeatureTextType _statusText;
        private bool _isPopupOpen;

        protected FeatureShortcut()
        {
            ClickCommand = new RelayCommand(OnClick);
            // The weak messenger does not keep the tile alive. The handlers get the recipient as r
            // instead of capturing this.
            WeakReferenceMessenger.Default.Register<FeatureShortcut, SettingsSavedMessage>(this, (r, _) => r.Update());
            WeakReferenceMessenger.Default.Register<FeatureShortcut, ChangedProtocolSettingsMessage>(this, (r, _) => r.Update());
        }

        public FeatureStatusColor Status
        {
            get => _status;
            protected set => SetProperty(ref _status, value);
        }

        public FeatureTextType StatusText
        {
            get => _statusText;
            protected set => SetProperty(ref _statusText, value);
        }

        public bool IsPopupOpen
        {
            get => _isPopupOpen;
            set => SetProperty(ref _isPopupOpen, value);
        }

        public ICommand ClickCommand { get; }

        public abstract void Update();

        /// <summary>
        /// Subclasses override this to act instead of toggling the pop-up, as ControlTowerShortcut
        /// does.
        /// </summary>
        protected virtual void OnClick()
        {
            IsPopupOpen = !IsPopupOpen;
        }

        /// <summary>
        /// Sets colour and text together, so the two never disagree: true gives Active with
        /// Enabled, false gives Inactive with Disabled.
        /// </summary>
        protected void SetEnabled(bool enabled)
        {
            Status = enabled ? FeatureStatusColor.Active : FeatureStatusColor.Inactive;
            StatusText = enabled ? FeatureTextType.Enabled : FeatureTextType.Disabled;
        }
    }
}
