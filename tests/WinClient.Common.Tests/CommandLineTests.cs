/*
 * Checks switch parsing in a child process started with a chosen command line.
 */
using Xunit;

namespace WinClient.Common.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void Switches_MatchByPrefixIgnoringCaseAndLeadingSeparators_AndGiveTheirValues()
        {
            // "-RESTARTnow" sets Restart by prefix despite the case and the dash, and "--l10n:de"
            // gives de after the colon. "?" sets Help and the link sets AuthLinkExists, while
            // Password, never passed, reads empty.
            var result = ChildProgram.Run("-RESTARTnow /Username=bob --l10n:de ? TorneriaVPN://auth?code=1");

            Assert.Equal("True", result["Restart"]);
            Assert.Equal("True", result["Help"]);
            Assert.Equal("True", result["AuthLinkExists"]);
            Assert.Equal("bob", result["Username"]);
            Assert.Equal("de", result["L10n"]);
            Assert.Equal("False", result["NoSave"]);
            Assert.Equal("", result["Password"]);
        }
    }
}
