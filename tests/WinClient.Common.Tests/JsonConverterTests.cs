/*
 * Checks the custom JSON reading of server fields and of checked threat categories: numbers
 * written as text, either decimal separator under any culture, and tier flags derived from groups.
 */
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;
using WinClient.Common.Entities;
using WinClient.Common.Entities.ControlTower;
using Xunit;

namespace WinClient.Common.Tests
{
    public class JsonConverterTests
    {
        [Theory]
        [InlineData("\"12\"", 12)]
        [InlineData("\"full\"", 0)]
        [InlineData("null", 0)]
        public void Capacity_ReadsNumericText_OtherwiseZero(string json, int expected)
        {
            // Numeric text gives its number, while other text or null gives 0.
            Assert.Equal(expected, JsonConvert.DeserializeObject<VpnServer>("{\"capacity\":" + json + "}").Capacity);
        }

        [Theory]
        [InlineData("\"34.05\"", "de-DE", 34.05)]
        [InlineData("\"34,05\"", "en-US", 34.05)]
        [InlineData("\"north\"", "en-US", 0)]
        public void Latitude_ReadsEitherDecimalSeparatorUnderAnyCulture_OtherwiseZero(string json, string culture, double expected)
        {
            // The culture is switched for the parse and restored in finally, so later tests on
            // this thread keep the previous one.
            var previous = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                // Compared to six decimal places; 34,05 under en-US and 34.05 under de-DE both
                // give 34.05.
                Assert.Equal(expected, JsonConvert.DeserializeObject<VpnServer>("{\"latitude\":" + json + "}").Latitude, 6);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }

        [Fact]
        public void CheckedThreatCategories_KeepsOnlyIdsFlaggedTrue()
        {
            var categories = JsonConvert.DeserializeObject<CheckedThreatCategories>(
                "{\"malware\":true,\"ads\":\"true\",\"adult\":false,\"phishing\":\"yes\",\"spam\":null}");

            // Only true and "true" are kept, in their original order; false, "yes" and null drop
            // out.
            Assert.Equal(new[] { "malware", "ads" }, categories);
        }

        [Fact]
        public void ServerGroups_GiveTheTierFlags()
        {
            var server = JsonConvert.DeserializeObject<VpnServer>("{\"groups\":[\"freemium.dal\",\"overquota.dal\"]}");

            // The flags come from the group prefixes: freemium and overquota groups are present,
            // and no premium one.
            Assert.False(server.IsPremium);
            Assert.True(server.IsFreemium);
            Assert.True(server.IsOverquota);
        }
    }
}
