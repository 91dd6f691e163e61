/*
 * Shows the smart route tile as enabled or disabled from the config's split tunnelling flag, read
 * at construction and on each Update.
 */
using WinClient.Common.Interfaces;

namespace WinClient.Models.FeatureShortcuts.Shortcuts
{
    public class SmartRouteShortcut : FeatureShortcut
    {
        private readonly IConfig _config;

        public SmartRouteShortcut(IConfig config)
        {
            _config = config;
            Update();
        }

        public override void Update()
        {
            SetEnabled(_config.IsSplitTunnelingEnabled);
        }
    }
}
