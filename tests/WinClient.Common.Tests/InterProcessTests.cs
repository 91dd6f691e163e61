using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using WinClient.Common.Enums;
using WinClient.Common.InterProcess;
using Xunit;

namespace WinClient.Common.Tests
{
    public class InterProcessTests
    {
        /// <summary>
        /// The pipe carries messages with BinaryFormatter; the client sends the kill switch as On and
        /// the service tests for Enable.
        /// </summary>
        [Fact]
        public void KillSwitchMessage_CrossesThePipeFormat_AndOnReadsAsEnable()
        {
            IIPCMessage sent = new IPCMessageKillSwitch(KillSwitchState.On,
                new KillSwitchSettings(true, new[] { "198.51.100.7" }, new[] { "app.exe" }, true));

            var formatter = new BinaryFormatter();
            using var stream = new MemoryStream();
            formatter.Serialize(stream, sent);
            stream.Position = 0;
            var received = Assert.IsType<IPCMessageKillSwitch>(formatter.Deserialize(stream));

            Assert.Equal(KillSwitchState.Enable, received.KillSwitchState);
            Assert.Equal(sent.Command, received.Command);
            Assert.Equal(new[] { "198.51.100.7" }, received.Settings.ServersToAllow);
            Assert.True(received.Settings.AllowLocal);
        }
    }
}
