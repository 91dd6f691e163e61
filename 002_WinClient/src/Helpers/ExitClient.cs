using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using NLog;
using WinClient.Common;
using WinClient.Services.VPN;
using WinClient.ThreadExecuters;

namespace WinClient.Helpers {
    /// <summary>
    /// Closes the app: the VPN is disconnected first, then the application shuts down, which
    /// disposes the services (tray icon, kill switch, analytics...).
    /// </summary>
    public static class ExitClient {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public static void Run(string source) {
            _logger.Info($"Exit client requested by {source}");

            Task.Run(async () => {
                try {
                    var serviceVpn = Ioc.Default.GetService<IServiceVPN>();
                    if (serviceVpn != null) {
                        await serviceVpn.Disconnect().ConfigureAwait(false);
                    }
                } catch (Exception e) {
                    _logger.Error(e);
                }

                Executers.ExecuteInUiThreadSync(() => Application.Current?.Shutdown());
            });
        }
    }
}
