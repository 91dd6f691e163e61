/*
 * Holds the four feature tiles the main window binds to, each passed in through the constructor.
 */
using WinClient.Models.FeatureShortcuts.Shortcuts;

namespace WinClient.Models.FeatureShortcuts
{
    /// <summary>
    /// The feature tiles of the main window.
    /// </summary>
    public class AppFeatureShortcutsModel
    {
        /// <summary>
        /// The tiles arrive ready made: each one already reads its state in its own constructor by
        /// calling Update.
        /// </summary>
        public AppFeatureShortcutsModel(KillSwitchShortcut killSwitch, ProtocolShortcut protocol,
            SmartRouteShortcut smartRoute, ControlTowerShortcut controlTower)
        {
            KillSwitch = killSwitch;
            Protocol = protocol;
            SmartRoute = smartRoute;
            ControlTower = controlTower;
        }

        public KillSwitchShortcut KillSwitch { get; }

        public ProtocolShortcut Protocol { get; }

        public SmartRouteShortcut SmartRoute { get; }

        public ControlTowerShortcut ControlTower { get; }
    }
}
