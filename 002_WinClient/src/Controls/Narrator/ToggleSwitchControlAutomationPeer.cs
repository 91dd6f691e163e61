/*
 * Lets a ToggleSwitch report its localized control type to UI Automation from the
 * Localization.ToggleSwitch resource instead of the UserControl peer's default.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using WinClient.Resources;

namespace WinClient.Controls.Narrator;

public class ToggleSwitchControlAutomationPeer : UserControlAutomationPeer
{
    public ToggleSwitchControlAutomationPeer(ToggleSwitch owner) : base(owner)
    {
    }

    protected override string GetLocalizedControlTypeCore()
    {
        return Localization.ToggleSwitch;
    }
}
