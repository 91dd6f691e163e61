using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using WinClient.Common;
using WinClient.Services.VPN;
using WinClient.ThreadExecuters;
using WinClient.Tiger;

namespace WinClient.Helpers {
    /// <summary>
    /// Closes the app: the VPN is disconnected first, then the application shuts down, which
    /// disposes the services (tray icon, kill switch, analytics...).
    /// </summary>
    public static class ExitClient {
        private static readonly Tigger _tigger = ApplicationDataManager.Instance.GetCurrentClassTigger();

        public static void Run(string source) {
            _tigger.Info($"Exit client requested by {source}");

            Task.Run(async () => {
                try {
                    var serviceVpn = Ioc.Default.GetService<IServiceVPN>();
                    if (serviceVpn != null) {
                        await serviceVpn.Disconnect().ConfigureAwait(false);
                    }
                } catch (Exception e) {
                    _tigger.Error(e);
                }

                Executers.ExecuteInUiThreadSync(() => Application.Current?.Shutdown());
            });
        }
    }
}
