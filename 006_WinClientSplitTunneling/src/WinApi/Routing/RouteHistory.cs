/*
 * Tracks IPv4 routes added to and removed from the system routing table so the changes can be
 * undone. A cached copy of the forward table, loaded by TableRefresh and then updated by this
 * class's own changes, backs every existence check and metric calculation. Rows this class creates
 * are recorded in an added list, and pre-existing rows it deletes are recorded in a deleted list.
 * Revert deletes the first group and recreates the second. All public members take one lock, so
 * batches from different threads do not interleave.
 */
using NLog;
using WinClient.Common;
using WinClient.VPN.Wrappers;
using WinClient.VPN.Wrappers.Helpers.IKEv2;

namespace WinClient.SplitTunneling.WinApi.Routing;

internal class RouteHistory
{
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    private readonly object _lockObject = new();

    /// <summary>
    /// This cache is the only view of the routing table this class has. Routes changed by other
    /// software after the last TableRefresh are invisible to Exists and FindOutRoute.
    /// </summary>
    private ICollection<MIB_IPFORWARDROW> _forwardRows = new List<MIB_IPFORWARDROW>();

    private readonly ICollection<MIB_IPFORWARDROW> _addedRoutes = new List<MIB_IPFORWARDROW>(); //remove these in revert
    private readonly ICollection<MIB_IPFORWARDROW> _deletedRoutes = new List<MIB_IPFORWARDROW>(); //set these again in revert

    /// <summary>
    /// The lock covers only reading the reference. Callers get the live list, not a snapshot.
    /// </summary>
    public IEnumerable<MIB_IPFORWARDROW> ForwardRows
    {
        get
        {
            lock (_lockObject)
            {
                return _forwardRows;
            }
        }
    }

    /// <summary>
    /// A null table result becomes an empty list, so later lookups see no routes rather than
    /// failing.
    /// </summary>
    public void TableRefresh()
    {
        lock (_lockObject)
        {
            _forwardRows = RouteManager.GetForwardRowTable()?.ToList() ?? new List<MIB_IPFORWARDROW>();
        }
    }

    /// <summary>
    ///     might remove and add new one
    /// </summary>
    /// <param name="highestMetric">if true metric will set to the max</param>
    public bool AddOrUpdate(bool highestMetric, params Route[] routes)
    {
        lock (_lockObject)
        {
            if (routes == null)
                routes = new Route[] { };

            // An existing route is deleted and re-created so its metric is recalculated. For a
            // route that was in the table before this class touched it, the old row goes to the
            // deleted list and the new one to the added list, so Revert removes the new row and
            // restores the old one. A null array counts as empty and returns true.
            foreach (var route in routes)
            {
                //it handle metric stuff. automatically update the metric
                if (Exists(route) && !Remove(route))
                    return false;

                if (!Add(highestMetric, route))
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    ///     ignore if exists in store
    /// </summary>
    /// <param name="highestMetric">if true metric will set to the max</param>
    public bool Add(bool highestMetric, params Route[] routes)
    {
        lock (_lockObject)
        {
            if (routes == null)
                routes = new Route[] { };

            // Routes already in the cache are skipped, so their metric is left unchanged. The
            // first failure returns false, and routes from earlier in the batch stay applied.
            foreach (var route in routes)
                if (!Exists(route) && !Add(highestMetric, route))
                    return false;

            return true;
        }
    }


    public bool Remove(params Route[] routes)
    {
        lock (_lockObject)
        {
            if (routes == null)
                routes = new Route[] { };

            // Routes not found in the cache are treated as already removed and count as success.
            foreach (var route in routes)
                if (Exists(route) && !Remove(route))
                    return false;

            return true;
        }
    }

    public bool Exists(Route route)
    {
        lock (_lockObject)
        {
            // A match needs destination, mask, next hop and interface index all equal. The metric
            // is ignored, so a route with a different metric still counts as existing.
            return _forwardRows.Any(r => r.dwForwardDest == route.NetworkDestination &&
                                         r.dwForwardMask == route.Netmask &&
                                         r.dwForwardNextHop == route.Gateway &&
                                         r.dwForwardIfIndex == route.InterfaceIndex);
        }
    }

    private bool Add(bool highestMetric, Route route)
    {
        try
        {
            var metric = (uint)9999;

            // With highestMetric, the new route gets two more than the largest cached metric, or
            // 9999 if the cache is empty. For example, metrics 25 and 35 give 37. Otherwise it
            // takes the metric of the route's interface.
            if (highestMetric)
            {
                //get the max metric from route table
                if (_forwardRows.Count > 0)
                    metric = _forwardRows.Max(r => r.dwForwardMetric1) + 2;
            }
            else
            {
                //get route interface metric
                var row = new MIB_IPINTERFACE_ROW(ADDRESS_FAMILY.AF_INET, route.InterfaceIndex);

                // If the interface lookup fails, no route is created.
                if (NetworkNativeMethods.GetIpInterfaceEntry(ref row) != Win32Error.NO_ERROR)
                    return false;

                metric = row.Metric;
            }

            var createRow = CreateRow(route,metric);

            // The new row is added to both the cache and the added list only after the system
            // accepts it, so Revert deletes only rows that were really created.
            if (NetworkNativeMethods.CreateIpForwardEntry(ref createRow) == Win32Error.NO_ERROR)
            {
                _addedRoutes.Add(createRow);
                _forwardRows.Add(createRow);
            }
            else
                return false;

            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return false;
        }
    }

    private static MIB_IPFORWARDROW CreateRow(Route route, uint metric)
    {
        // Fields that are not set stay at their defaults. The protocol is marked as network
        // management, as for statically added routes.
        return new MIB_IPFORWARDROW
        {
            dwForwardDest = route.NetworkDestination,
            dwForwardIfIndex = route.InterfaceIndex,
            dwForwardNextHop = route.Gateway,
            dwForwardProto = MIB_IPFORWARD_PROTO.MIB_IPPROTO_NETMGMT,
            dwForwardMask = route.Netmask,
            dwForwardMetric1 = metric,
        };
    }

    private bool Remove(Route route)
    {
        try
        {
            var deleteMe = FindOutRoute(route);

            if (deleteMe.HasValue)
            {
                var deleteRow = deleteMe.Value;

                if (NetworkNativeMethods.DeleteIpForwardEntry(ref deleteRow) == Win32Error.NO_ERROR)
                {
                    // A row this class created is only forgotten, so Revert does not create it again.
                    if (!_addedRoutes.Remove(deleteRow))
                        _deletedRoutes.Add(deleteRow);
                    _forwardRows.Remove(deleteRow);
                }
                else
                    return false;
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return false;
        }
    }

    private MIB_IPFORWARDROW? FindOutRoute(Route route)
    {
        var row = _forwardRows.FirstOrDefault(r => r.dwForwardIfIndex == route.InterfaceIndex &&
                                                   r.dwForwardDest == route.NetworkDestination &&
                                                   r.dwForwardMask == route.Netmask &&
                                                   r.dwForwardNextHop == route.Gateway);

        // FirstOrDefault gives a default row when nothing matches, and that is turned into null so
        // Remove can treat the route as absent.
        return EqualityComparer<MIB_IPFORWARDROW>.Default.Equals(row, default) ? null : row;
    }

    /// <summary>
    ///     Clear stored rows and history without reverting
    /// </summary>
    public void Reset()
    {
        lock (_lockObject)
        {
            _forwardRows.Clear();
            _addedRoutes.Clear();
            _deletedRoutes.Clear();
        }
    }

    public void Revert()
    {
        lock (_lockObject)
        {
            // Added routes are deleted before deleted routes are restored. "Not found" and
            // "already exists" results are tolerated, so a route changed outside this class does
            // not stop the rest of the revert.
            try
            {
                Win32Error error;

                //Remove Added
                foreach (var row in _addedRoutes)
                {
                    var deleteRow = row;
                    error = NetworkNativeMethods.DeleteIpForwardEntry(ref deleteRow);
                    if (error != Win32Error.NO_ERROR && error != Win32Error.ERROR_NOT_FOUND)
                        _logger.Warn($"[{nameof(Revert)}] DeleteIpForwardEntry error: {error}, r:{deleteRow}");
                }

                _addedRoutes.Clear();

                //Create Removed Back (revert them)
                foreach (var row in _deletedRoutes)
                {
                    var createRouteRow = row;
                    error = NetworkNativeMethods.CreateIpForwardEntry(ref createRouteRow);
                    if (error != Win32Error.NO_ERROR && error != Win32Error.ERROR_OBJECT_ALREADY_EXISTS)
                        _logger.Warn($"[-] [{nameof(Revert)}] CreateIpForwardEntry error: {error}, r:{createRouteRow}");
                    else
                        _logger.Trace($"[+] [{nameof(Revert)}] Route reverted successful, r:{createRouteRow}");
                }

                _deletedRoutes.Clear();

                // The cache is emptied as well, so Exists reports no routes until TableRefresh is
                // called again.
                _forwardRows.Clear();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
    }
}
