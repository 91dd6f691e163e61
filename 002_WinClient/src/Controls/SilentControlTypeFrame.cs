using WinClient.Controls.Narrator;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace WinClient.Controls
{
    /// <summary>
    /// This will allow Narrator to read the status message only without it reading the whole tree
    /// </summary>
    public class SilentControlTypeFrame : Frame
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameControlAutomationPeer(this);
        }
    }
}
