/*
 * Checks how customer data maps the subscription text to a tier, decides the control-tower add-on
 * and reads the backend's best-location value.
 */
using WinClient.Common.Entities.Customer;
using Xunit;

namespace WinClient.Common.Tests
{
    public class CustomerDataExtensionTests
    {
        // The expected tiers are written with the names the best-location code switches on
        // (Paid, Free), so a tier that reads differently there fails here.
        [Theory]
        [InlineData("freemium", CustomerType.Free)]
        [InlineData("VPN_OVERQUOTA", CustomerType.Overquota)]
        [InlineData("FREE_OVERQUOTA", CustomerType.Free)]
        [InlineData("VPN_PREMIUM_YEARLY", CustomerType.Paid)]
        [InlineData("", CustomerType.Paid)]
        public void GetCustomerType_FollowsTheSku(string sku, CustomerType expected)
        {
            // Lowercase freemium still maps to Free, FREE_OVERQUOTA maps to Free rather than
            // Overquota, and an empty text maps to Paid.
            Assert.Equal(expected, new CustomerData { ClientType = sku }.GetCustomerType());
        }

        /// <summary>
        /// Only PREMIUM with the add-on spelled in capitals qualifies; lowercase spelling, a FREE
        /// tier or null add-ons each give false.
        /// </summary>
        [Theory]
        [InlineData("PREMIUM", new[] { "CONTROLTOWER" }, true)]
        [InlineData("PREMIUM", new[] { "controltower" }, false)]
        [InlineData("FREE", new[] { "CONTROLTOWER" }, false)]
        [InlineData("PREMIUM", null, false)]
        public void HasControlTower_NeedsPremiumAndTheExactAddon(string sku, string[] addons, bool expected)
        {
            Assert.Equal(expected, new CustomerData { ClientType = sku, Addons = addons }.HasControlTower());
        }

        /// <summary>
        /// Surrounding spaces and case are ignored. latency maps to Ping and DISABLED to
        /// NearestAvailableCity, while a blank value gives null.
        /// </summary>
        [Theory]
        [InlineData("latency", BestLocationAlgorithm.Ping)]
        [InlineData(" DISABLED ", BestLocationAlgorithm.NearestAvailableCity)]
        [InlineData("geo", BestLocationAlgorithm.Geo)]
        [InlineData("  ", null)]
        public void GetBestLocationAlgorithm_MapsTheBackendValue(string value, BestLocationAlgorithm? expected)
        {
            Assert.Equal(expected, new CustomerData { BestLocationAlgorithm = value }.GetBestLocationAlgorithm());
        }
    }
}
