/*
 * Checks split tunnelling decisions without relying on native calls, which fail off Windows. Each
 * test looks at what the code decides before or instead of the system call: the manager's early
 * returns on mode and null lists, TcpManager's choice to read the TCP table, whether a WFP filter
 * add is tried, and RouteHistory's bookkeeping over a snapshot seeded by hand. Tests that read the
 * shared log first note Logs.Count and count only lines logged after it, so lines from earlier
 * tests never affect the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using WinClient.Common.Enums;
using WinClient.SplitTunneling;
using WinClient.SplitTunneling.Data;
using WinClient.SplitTunneling.Wfp;
using WinClient.SplitTunneling.WinApi;
using WinClient.SplitTunneling.WinApi.Routing;
using WinClient.VPN.Wrappers.Helpers.IKEv2;
using Xunit;

namespace WinClient.KillSwitch.Tests
{
    public class SplitTunnelingTests
    {
        // The client writes Bypass and Tunnel; split tunnelling reads InternetOnly and VpnOnly.
        [Theory]
        [InlineData(SplitTunnelingMode.Bypass, true)]
        [InlineData(SplitTunnelingMode.Tunnel, false)]
        public void Up_WithoutAppsOrWebsites_HasNothingToDoOnlyWhenListedTrafficBypassesTheVpn(SplitTunnelingMode mode, bool expected)
        {
            // Both lists are empty, so only the mode decides the result: the data rows expect true
            // for Bypass and false for Tunnel.
            var settings = new SplitTunnelSettings(new string[0], new string[0], mode, ConnectionEvent.Connected);

            Assert.Equal(expected, SplitTunnelingManager.Up(settings));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpAndDown_WithNullLists_ReturnFalseInsteadOfThrowing(bool up)
        {
            // Both lists are null, so the test passes only if Up or Down handles this and returns
            // false; a thrown exception would fail it.
            var settings = new SplitTunnelSettings(null, null, SplitTunnelingMode.InternetOnly, ConnectionEvent.Disconnected);

            Assert.False(up ? SplitTunnelingManager.Up(settings) : SplitTunnelingManager.Down(settings));
        }

        [Theory]
        [InlineData(ConnectionEvent.Destroy, new[] { "app.exe" }, false)]
        [InlineData(ConnectionEvent.Disconnected, new string[0], false)]
        [InlineData(ConnectionEvent.Disconnected, new[] { "app.exe" }, true)]
        public void CloseAllConnections_ReadsTheTcpTableOnlyForListedAppsAndNotOnDestroy(ConnectionEvent connectionEvent, string[] apps, bool expected)
        {
            // Marks the log position so only lines from the two calls below are counted.
            var start = Logs.Count;

            // The data row picks the first call's event and apps: Destroy with one app,
            // Disconnected with none, or Disconnected with one app.
            TcpManager.CloseAllConnections(new SplitTunnelSettings(apps, new string[0], SplitTunnelingMode.InternetOnly, connectionEvent));
            // The reset runs on a task; a second, certain one shows when the first would have run.
            TcpManager.CloseAllConnections(new SplitTunnelSettings(new[] { "marker.exe" }, null, SplitTunnelingMode.VpnOnly, ConnectionEvent.Connected));

            // The marker call always reads the table, so at least one TcpManager line must show up
            // before the count is taken.
            Assert.True(Logs.WaitFor(start, "|WinClient.SplitTunneling.TcpManager|"));
            // Gives a lagging first task time to log. Afterwards a count of 2 means the first call
            // read the table too, and 1 means only the marker did. For example, Disconnected with
            // app.exe gives 2, while Destroy or an empty list gives 1.
            System.Threading.Thread.Sleep(300);
            var tableReads = Array.FindAll(Logs.Since(start), l => l.Contains("|WinClient.SplitTunneling.TcpManager|")).Length;
            Assert.Equal(expected ? 2 : 1, tableReads);
        }

        [Fact]
        public void FilterAdd_WithoutAUsableApp_AddsNoFilterThatWouldTakeEveryConnection()
        {
            // The folder does not exist, so this app cannot give a filter condition.
            var settings = new SplitTunnelSettings(new[] { "/no-such-folder-st/app.exe" }, new string[0], SplitTunnelingMode.InternetOnly, ConnectionEvent.Connected);
            // Stays empty unless a filter add is made.
            var history = new List<ulong>();
            // The using declaration disposes the applications object when the test ends.
            using var apps = new WfpSplitTunnelingApplications(new SafeFwpmEngineHandle(), settings, history);

            // The missing app gives no condition; the WFP add, which fails off Windows, is not made.
            typeof(WfpSplitTunnelingBase).GetMethod("FwpmFilterAdd", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(apps, null);

            // Empty means FwpmFilterAdd returned without adding, which the test name ties to not
            // adding a filter that would match every connection.
            Assert.Empty(history);
        }

        private static Route RouteTo(string destination, string gateway, uint interfaceIndex) =>
            Route.Create(new IN_ADDR(destination), new IN_ADDR("255.255.255.0"), new IN_ADDR(gateway), interfaceIndex);

        /// <summary>
        /// Gives RouteHistory a one-row snapshot built from route and metric, so no system table is
        /// read.
        /// </summary>
        private static RouteHistory HistoryWith(Route route, uint metric)
        {
            var history = new RouteHistory();
            // ForwardRows hands out the snapshot that TableRefresh fills from the system table.
            ((ICollection<MIB_IPFORWARDROW>)history.ForwardRows).Add(new MIB_IPFORWARDROW
            {
                dwForwardDest = route.NetworkDestination,
                dwForwardMask = route.Netmask,
                dwForwardNextHop = route.Gateway,
                dwForwardIfIndex = route.InterfaceIndex,
                dwForwardMetric1 = metric
            });
            return history;
        }

        [Fact]
        public void RouteHistory_Exists_MatchesDestinationMaskGatewayAndInterfaceButNotMetric()
        {
            // The snapshot row has metric 25, while the routes passed to Exists carry none, so a
            // match here shows that metric is not compared.
            var history = HistoryWith(RouteTo("10.1.0.0", "10.1.0.1", 7), 25);

            Assert.True(history.Exists(RouteTo("10.1.0.0", "10.1.0.1", 7)));
            // Only the interface differs (8 against 7).
            Assert.False(history.Exists(RouteTo("10.1.0.0", "10.1.0.1", 8)));
            Assert.False(history.Exists(RouteTo("10.1.0.0", "10.1.0.2", 7)));
            Assert.False(history.Exists(RouteTo("10.2.0.0", "10.1.0.1", 7)));
        }

        [Fact]
        public void RouteHistory_AddAndRemove_TouchTheSystemOnlyForRoutesTheyMustChange()
        {
            var known = RouteTo("10.1.0.0", "10.1.0.1", 7);
            var history = HistoryWith(known, 25);

            // Known routes are kept as they are and unknown ones need no removal...
            Assert.True(history.Add(true, known));
            // The route is absent, so there is nothing to remove and the call reports success
            // without a system call.
            Assert.True(history.Remove(RouteTo("10.9.0.0", "10.9.0.1", 7)));
            // ...while the rest go to the IP helper API, which fails off Windows and records nothing.
            Assert.False(history.Add(true, RouteTo("10.9.0.0", "10.9.0.1", 7)));
            // The failed add left nothing behind in the snapshot.
            Assert.False(history.Exists(RouteTo("10.9.0.0", "10.9.0.1", 7)));
            // The route is known, so removing it needs the system call, which fails here.
            Assert.False(history.Remove(known));
            // For a known route, AddOrUpdate also goes to the system and fails, and the snapshot
            // keeps the row, as the next line checks.
            Assert.False(history.AddOrUpdate(false, known));
            Assert.True(history.Exists(known));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RouteHistory_RevertAndReset_ForgetTheSnapshot(bool revert)
        {
            var route = RouteTo("10.1.0.0", "10.1.0.1", 7);
            var history = HistoryWith(route, 25);

            if (revert)
                history.Revert();
            else
                history.Reset();

            // Either call must drop the seeded row, so Exists no longer finds it.
            Assert.False(history.Exists(route));
        }
    }
}
