/*
 * Exposes the configured VPN protocol as a bindable property for the tile, read again on each
 * Update.
 */
using WinClient.Common.Enums;
using WinClient.Common.Interfaces;

namespace WinClient.Models.FeatureShortcuts.Shortcuts
{
    /// <summary>
    /// Shows the chosen VPN protocol; Automatic lets the app pick one.
    /// </summary>
    public class ProtocolShortcut : FeatureShortcut
    {
        private readonly IConfig _config;
        private VPNType _protocol;

        public ProtocolShortcut(IConfig config)
        {
            _config = config;
            Update();
        }

        public VPNType Protocol
        {
            get => _protocol;
            private set => SetProperty(ref _protocol, value);
        }

        public override void Update()
        {
            Protocol = _config.VPNType;
            Status = FeatureStatusColor.Active;
            // The colour is always Active. Automatic gives the Unknown text, and any chosen
            // protocol gives Enabled.
            StatusText = Protocol == VPNType.Automatic ? FeatureTextType.Unknown : FeatureTextType.Enabled;
        }
    }
}
