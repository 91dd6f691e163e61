/*
 * Makes the owning SilentControlTypeTextBox report an empty localized control type to UI
 * Automation, so no control type is announced.
 */
using System.Windows.Automation.Peers;

namespace WinClient.Controls.Narrator;

public class CurrentStateLogAutomationPeer : FrameworkElementAutomationPeer
{
    public CurrentStateLogAutomationPeer(SilentControlTypeTextBox owner) : base(owner)
    {
    }

    protected override string GetLocalizedControlTypeCore()
    {
        return string.Empty;
    }
}
