/*
 * Checks the server comparer of the current-state view model by sorting five servers, two freemium
 * and three premium, with each sorting value and comparing the resulting name order.
 */
using System.Collections.Generic;
using System.Linq;
using WinClient.Common.Entities;
using WinClient.ViewModel;
using Xunit;

namespace WinClient.ARM.Tests
{
    public class CurrentStateViewModelTests
    {
        [Theory]
        [InlineData(0, "f1|f2|p2|p1|p3")]
        [InlineData(1, "f2|f1|p3|p1|p2")]
        [InlineData(2, "f2|f1|p3|p1|p2")]
        [InlineData(3, "f1|f2|p2|p1|p3")]
        public void ServerList_KeepsOwnTierFirst_ThenSortsByNameOrLatency(int sorting, string expected)
        {
            var servers = new List<VpnServer>
            {
                Servers.Create("p1", "Lyon", "FR", "premium", roundtripTime: 50),
                Servers.Create("f1", "Berlin", "DE", "freemium", roundtripTime: 90),
                Servers.Create("p2", "Berlin", "DE", "premium", roundtripTime: 80),
                Servers.Create("p3", "Rome", "IT", "premium", roundtripTime: 20),
                Servers.Create("f2", "Munich", "DE", "freemium", roundtripTime: 30)
            };

            // In every case the freemium pair comes first; values 0 and 3 expect city order
            // (Berlin, Lyon, Rome), and values 1 and 2 expect ascending round-trip time (20, 50,
            // 80).
            servers.Sort(new CurrentStateViewModel.ServerComparer(sorting).Compare);

            Assert.Equal(expected, string.Join("|", servers.Select(s => s.Name)));
        }
    }
}
