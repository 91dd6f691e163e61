/*
 * Installs and removes the split-tunnel filtering inside a single WFP transaction. It builds one
 * WfpSplitTunnelingApplications and one WfpSplitTunnelingWebsites object on that transaction's
 * engine. Up checks the settings and makes sure the driver is loaded before it opens the
 * transaction. Down removes both sets of filtering, and like Up it aborts the transaction when
 * something fails. Both methods take one shared lock and hand the same two static history
 * collections to each new pair of WFP objects. IsActive only checks whether either callout key can
 * be looked up, and it takes no lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using WinClient.SplitTunneling.Data;
using WinClient.SplitTunneling.WinApi;
using WinClient.Common;
using WinClient.SplitTunneling.Wfp;

namespace WinClient.SplitTunneling
{
    internal class SplitTunneling
    {
        private SplitTunneling() { }

        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        private static readonly object SyncObject = new object();
        /// <summary>
        /// Passed to every WfpSplitTunnelingApplications created here; being static, its contents
        /// outlive each Up or Down call and are shared between them.
        /// </summary>
        private static readonly ICollection<UInt64> AppHistoryFilters = new List<UInt64>();
        /// <summary>
        /// Plays the same role as AppHistoryFilters, for every WfpSplitTunnelingWebsites instance.
        /// </summary>
        private static readonly ICollection<UInt64> WebsiteHistoryFilters = new List<UInt64>();

        /// <summary>
        /// IsActive probes these callout keys; the tunnel counts as active when either one is
        /// registered in the engine.
        /// </summary>
        public static Guid ST_APP_FILTER_CALLOUT_GUID =
            Guid.Parse("{52E5D1E4-6039-E1D0-9CE4-48D01E351173}");
        public static Guid ST_WEBSITE_FILTER_CALLOUT_GUID =
            Guid.Parse("{52E5D1E4-6039-E1D0-9CE4-48D01E351174}");

        public static Guid ST_APP_PROVIDER_CONTEXT_GUID =
            Guid.Parse("{EB654714-FCE5-44B6-B5F5-7FE8BA641168}");
        public static Guid ST_APP_SUBLAYER_GROUP_GUID =
            Guid.Parse("{65966578-E18D-4A99-A9E2-E47DB850A4AB}");

        public static Guid ST_WEB_PROVIDER_CONTEXT_GUID =
            Guid.Parse("{B192EAEB-B77F-4C22-BAD9-45B29EACD493}");
        public static Guid ST_WEB_SUBLAYER_GROUP_GUID =
            Guid.Parse("{2C4E8068-96FE-4B94-91AC-FACA42582FE5}");

        /// <summary>
        /// Application traffic is redirected at the WFP ALE bind-redirect IPv4 layer, website
        /// traffic at the ALE connect-redirect IPv4 layer.
        /// </summary>
        public static readonly Guid FwpAppRedirectLayer =
            FirewallLayerGuids.FWPM_LAYER_ALE_BIND_REDIRECT_V4;
        public static readonly Guid FwpWebsiteRedirectLayer =
            FirewallLayerGuids.FWPM_LAYER_ALE_CONNECT_REDIRECT_V4;

        /// <summary>
        /// Returns true only when both WFP objects report a successful TunnelDown; any exception is
        /// logged and turned into false.
        /// </summary>
        internal static bool Down(SplitTunnelSettings settings)
        {
            lock (SyncObject)
            {
                try
                {
                    using (var transaction = FwpTransaction.Begin())
                    {
                        if (!transaction.IsValid)
                        {
                            _logger.Warn("Transaction is invalid");
                            return false;
                        }

                        var engine = transaction.Engine;

                        try
                        {
                            using (var appSplitWfp = CreateWfpApp(engine, settings))
                            using (var webSplitWfp = CreateWfpWebsite(engine, settings))
                            {
                                // Both removals run before either result is checked, so a failed
                                // application removal does not skip the website removal.
                                var appDown = appSplitWfp.TunnelDown();
                                var webDown = webSplitWfp.TunnelDown();

                                if (appDown && webDown)
                                {
                                    // Runs only after both removals succeeded, while the
                                    // transaction is still open.
                                    TcpManager.CloseAllConnections(settings);
                                }
                                else
                                {
                                    _logger.Warn($"Unable turn tunneling down, AppDown: {appDown}, WebDown: {webDown}");
                                    // A half-done removal is not committed when the transaction is disposed.
                                    transaction.Abort();
                                    return false;
                                }
                            }
                        }
                        catch
                        {
                            // Aborts before rethrowing; the outer catch then logs the exception
                            // and returns false.
                            transaction.Abort();
                            throw;
                        }

                        _logger.Info("SplitTunneling has disabled successful");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns false for invalid settings, a driver that cannot be loaded, an invalid
        /// transaction or any exception; returns true once both TunnelUp calls have returned.
        /// </summary>
        internal static bool Up(SplitTunnelSettings settings)
        {
            lock (SyncObject)
            {
                try
                {
                    if (!CheckSettings(settings))
                    {
                        return false;
                    }

                    // If the driver is not loaded, InstallOrStart is tried; a false result from it
                    // is tolerated when a second check finds the driver in memory after all.
                    if (!DriverManager.Instance.IsDriverInMemory())
                    {
                        if (!DriverManager.Instance.InstallOrStart())
                        {
                            if (!DriverManager.Instance.IsDriverInMemory())
                            {
                                _logger.Warn("Driver wasn't installed or started");
                                return false;
                            }
                        }
                    }

                    using (var transaction = FwpTransaction.Begin())
                    {
                        if (!transaction.IsValid)
                        {
                            _logger.Warn("Transaction is invalid");
                            return false;
                        }

                        var engine = transaction.Engine;

                        try
                        {
                            using (var appSplitWfp = CreateWfpApp(engine, settings))
                            using (var webSplitWfp = CreateWfpWebsite(engine, settings))
                            {
                                // Order matters on failure: if the application set throws, the
                                // website set is never attempted and the catch below aborts the
                                // whole transaction.
                                appSplitWfp.TunnelUp();
                                webSplitWfp.TunnelUp();
                            }
                        }
                        catch
                        {
                            transaction.Abort();
                            throw;
                        }

                        // Reached only when neither TunnelUp threw, and still inside the open
                        // transaction.
                        TcpManager.CloseAllConnections(settings);
                        _logger.Info("SplitTunneling has enabled successful");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Opens its own transaction only to read from it; an invalid transaction or any exception
        /// yields false.
        /// </summary>
        public static bool IsActive()
        {
            try
            {
                using (var transaction = FwpTransaction.Begin())
                {
                    if (!transaction.IsValid)
                    {
                        return false;
                    }

                    var engine = transaction.Engine;

                    // Local function that captures engine: a successful FwpmCalloutGetByKey0
                    // lookup means the callout is registered, and the returned buffer is disposed
                    // whether or not the lookup succeeded.
                    bool CheckActive(Guid calloutKey)
                    {
                        var active = FirewallMethods.FwpmCalloutGetByKey0(engine, in calloutKey, out SafeFwpmMemoryBuffer calloutByKey) ==
                               Win32Error.Success;
                        calloutByKey.Dispose();
                        return active;
                    }

                    try
                    {
                        // Because || short-circuits, the website callout is queried only when the
                        // application callout is not found.
                        return CheckActive(ST_APP_FILTER_CALLOUT_GUID) || CheckActive(ST_WEBSITE_FILTER_CALLOUT_GUID);
                    }
                    catch
                    {
                        transaction.Abort();
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rejects null settings, an empty InternetInterface, and the case where both lists are
        /// empty.
        /// </summary>
        private static bool CheckSettings(SplitTunnelSettings settings)
        {
            if (settings == null)
            {
                _logger.Warn("Settings object is null");
                return false;
            }

            if (string.IsNullOrEmpty(settings.InternetInterface))
            {
                _logger.Warn("Unable to find default ISP interface");
                return false;
            }

            // Each side is true only for a non-null, empty list, because !null ?? false evaluates
            // to false; so a null list never triggers this rejection.
            if ((!settings.AppPaths?.Any() ?? false) && (!settings.Websites?.Any() ?? false))
            {
                _logger.Warn("No applications and not websites presented");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each factory ties a WFP object to the shared engine and to its own static history
        /// collection.
        /// </summary>
        private static Wfp.WfpSplitTunnelingBase CreateWfpWebsite(
            SafeFwpmEngineHandle engine,
            SplitTunnelSettings settings)
        {
            return new Wfp.WfpSplitTunnelingWebsites(engine, settings, WebsiteHistoryFilters);
        }

        private static Wfp.WfpSplitTunnelingBase CreateWfpApp
            (SafeFwpmEngineHandle engine,
            SplitTunnelSettings settings)
        {
            return new Wfp.WfpSplitTunnelingApplications(engine, settings, AppHistoryFilters);
        }
    }
}
