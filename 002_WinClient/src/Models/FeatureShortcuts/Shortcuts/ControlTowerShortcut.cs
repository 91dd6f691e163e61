/*
 * Shows the Control Tower tile from two inputs: whether the customer has Control Tower, and the
 * last DNS state carried by a ControlTowerDnsSettingsMessage. Each such message stores its state
 * and calls Update.
 */
using CommunityToolkit.Mvvm.Messaging;
using WinClient.Common.Entities.Customer;
using WinClient.Enums;
using WinClient.Messages;
using WinClient.Providers;

namespace WinClient.Models.FeatureShortcuts.Shortcuts
{
    /// <summary>
    /// Shows whether Control Tower filters this device's DNS; a click opens the Control Tower
    /// panel.
    /// </summary>
    public class ControlTowerShortcut : FeatureShortcut
    {
        private readonly CustomerInfoProvider _customerInfo;
        /// <summary>
        /// Stays null until the first DNS message arrives.
        /// </summary>
        private DnsSettingsState? _dnsState;

        public ControlTowerShortcut(CustomerInfoProvider customerInfo)
        {
            _customerInfo = customerInfo;
            WeakReferenceMessenger.Default.Register<ControlTowerShortcut, ControlTowerDnsSettingsMessage>(this, (r, m) =>
            {
                r._dnsState = m.State;
                r.Update();
            });
            Update();
        }

        public override void Update()
        {
            // Without Control Tower the DNS state is ignored, and the tile always reads Inactive.
            if (!_customerInfo.HasControlTower())
            {
                Status = FeatureStatusColor.Inactive;
                StatusText = FeatureTextType.Inactive;
                return;
            }

            switch (_dnsState)
            {
                case DnsSettingsState.Correct:
                    Status = FeatureStatusColor.Active;
                    StatusText = FeatureTextType.Active;
                    break;
                case DnsSettingsState.NotConfigured:
                    Status = FeatureStatusColor.Warning;
                    StatusText = FeatureTextType.NotConfigured;
                    break;
                // Covers the null state before any message and any state other than the two
                // handled above.
                default:
                    Status = FeatureStatusColor.None;
                    StatusText = FeatureTextType.Unknown;
                    break;
            }
        }

        /// <summary>
        /// A click opens the Control Tower panel by message and does not toggle this tile's pop-up.
        /// </summary>
        protected override void OnClick()
        {
            WeakReferenceMessenger.Default.Send(new OpenControlTowerMessage());
        }
    }
}
