/*
 * Gives a Frame an automation peer whose name is always empty, so UI Automation clients get no
 * name for it.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace WinClient.Controls.Narrator;

public class FrameControlAutomationPeer : FrameAutomationPeer
{
    public FrameControlAutomationPeer(Frame owner) : base(owner)
    {
    }

    protected override string GetNameCore()
    {
        return string.Empty;
    }
}
