/*
 * Shows the kill switch tile as enabled or disabled from the config's KillSwitch flag, read at
 * construction and on each Update.
 */
using WinClient.Common.Interfaces;

namespace WinClient.Models.FeatureShortcuts.Shortcuts
{
    public class KillSwitchShortcut : FeatureShortcut
    {
        private readonly IConfig _config;

        public KillSwitchShortcut(IConfig config)
        {
            _config = config;
            Update();
        }

        public override void Update()
        {
            SetEnabled(_config.KillSwitch);
        }
    }
}
