/*
 * Starts the WPF client as a single instance, then sets up logging, TLS, the dependency container
 * and the UI culture, and releases it all on exit. OnStartup runs its steps in a fixed order.
 * Duplicate copies are killed or exited first. Crash handlers are attached before services exist.
 * ConfigureServices fills Ioc.Default, which SetLocalization then reads. The mutex and event
 * shared with other copies live in fields and are disposed together with the container.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using NetSparkle.Interfaces;
using WinClient.API;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.Common.Interfaces;
using WinClient.Helpers;
using WinClient.Helpers.Languages;
using WinClient.Helpers.Pipe;
using WinClient.Messages;
using WinClient.Models;
using WinClient.Models.Caches;
using WinClient.Models.ControlTower;
using WinClient.Models.FeatureShortcuts;
using WinClient.Models.FeatureShortcuts.Shortcuts;
using WinClient.Providers;
using WinClient.Serenity;
using WinClient.Services;
using WinClient.Services.ConnectChecker;
using WinClient.Services.ControlTower;
using WinClient.Services.KillSwitch;
using WinClient.Services.Location;
using WinClient.Services.Notification;
using WinClient.Services.ServersList;
using WinClient.Services.Session;
using WinClient.Services.Snowplow;
using WinClient.Services.SplitTunneling;
using WinClient.Services.TrayApp;
using WinClient.Services.Update;
using WinClient.Services.VPN;
using WinClient.Services.Comet;
using WinClient.VPN.Wrappers;
using WinClient.VPN.Wrappers.Helpers;
using WinClient.View;
using WinClient.ViewModel;

namespace WinClient;

public partial class App : IDisposable
{
    /// <summary>
    /// Event name used to synchronize all running instances of VpnApp and shutdown if this is the only instance running.
    /// </summary>
    private const string UniqueEventName = "{03C0A776-762A-4DC5-BDD1-FF65ED7769CE}";
    /// <summary>
    /// Logs go through ApplicationDataManager, which OnExit flushes before disposal.
    /// </summary>
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    /// <summary>
    /// Auto-reset event shared with later copies: a second copy sets it, and this copy's background
    /// loop wakes and asks for the main window.
    /// </summary>
    private EventWaitHandle? _mainWindowHandler;
    /// <summary>
    /// Held for the life of the process and released only in Dispose.
    /// </summary>
    private Mutex? _instanceMutex;
    /// <summary>
    /// Root container, also installed into Ioc.Default, so disposing it ends every singleton
    /// resolved through either path.
    /// </summary>
    private ServiceProvider? _serviceProvider;


    /// <summary>
    /// Order matters: the single-instance check can end the process, handlers come before services,
    /// and localization needs the container.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // With explicit shutdown, closing or hiding windows never ends the app; only an explicit
        // Shutdown call does.
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Parsed directly because the container does not exist yet; the container later builds its
        // own ICommandLine singleton.
        CommandLine commandLine = new CommandLine();
        try
        {
            // With an auth link or restart flag, other running copies are killed so this one
            // becomes the sole instance instead of handing off and exiting; failures are only
            // logged.
            if (commandLine.AuthLinkExists || commandLine.Restart) ProcessUtils.KillAnotherVpnApps();
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
        }

        // May call Environment.Exit, so nothing after it runs in a duplicate copy.
        SingleInstanceWatcher();

        // Restricts ServicePointManager-based web requests to TLS 1.2 only.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        UnhandledExceptionSubscription();
        _logger.Info(string.Concat(Enumerable.Repeat("#", 100)));
        _logger.Info(
            $"{Constants.AppName}.Desktop started. " +
            $"Version: {Assembly.GetExecutingAssembly().GetName().Version}. " +
            $"{(Constants.TestBuild ? "DEBUG BUILD. " : "Release build. ")}" +
            $"Admin: {AboutRights.IsAdministrator}. " +
            $"SystemAutostart: {commandLine.Autostart} " +
            $"BrowserLink: {commandLine.AuthLinkExists} " +
            $"OS: {AboutComputer.OSVersion}. Uptime: {AboutComputer.Uptime} ");

        // The tray refresh is not awaited; only a faulted task is observed, and its exception is
        // logged.
        SystemTrayHelper.Refresh().ContinueWith(t => { _logger.Error(t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);

        // Must precede SetLocalization, which resolves IConfig and ICommandLine from Ioc.Default.
        ConfigureServices();

        SetLocalization();

        base.OnStartup(e);
    }

    /// <summary>
    /// Affects only the calling (UI) thread. If AppLanguage is empty it is filled from the system
    /// language. With no L10n argument, both UI and formatting culture come from that setting. With
    /// L10n given, only the UI culture changes. An unknown L10n name throws, and the catch then
    /// falls back to the invariant UI culture.
    /// </summary>
    private void SetLocalization()
    {
        try
        {
            var config = Ioc.Default.GetService<IConfig>();
            var commandLine = Ioc.Default.GetService<ICommandLine>();
            if (config is null || commandLine is null)
            {
                // Without either service, the thread keeps its default cultures.
                return;
            }
            if (string.IsNullOrEmpty(config.AppLanguage))
            {
                config.AppLanguage = LanguageUtils.GetSupportedSystemLanguage();
            }
            if (string.IsNullOrEmpty(commandLine.L10n))
            {
                var cultureInfo = LanguageUtils.GetCultureInfoOrDefault(config.AppLanguage);
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                Thread.CurrentThread.CurrentCulture = cultureInfo;
                return;
            }
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(commandLine.L10n);
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
        }
    }

    /// <summary>
    /// Hooks the exit cleanup and creates the current-state window, which starts hidden.
    /// </summary>
    private void App_Startup(object sender, StartupEventArgs e)
    {
        Exit += OnExit;
        new CurrentStateWindow().Hide();
    }

    public void OnExit(object sender, ExitEventArgs e)
    {
        // Flushing before Dispose ensures this exit line and earlier entries are written before
        // services shut down.
        _logger.Info($"Exit at {DateTime.Now}");
        ApplicationDataManager.Instance.Flush();
        Dispose();
    }

    /// <summary>
    /// Singletons are shared for the container's life; transient types yield a new instance on each
    /// resolution. Nothing is constructed here; the container builds instances on first request.
    /// </summary>
    private void ConfigureServices()
    {
        ServiceCollection services = new ServiceCollection();
        services.AddSingleton<IServiceServersList, ServiceServersList>();
        services.AddSingleton<IFavoriteCitiesService, FavoriteCitiesService>();
        services.AddSingleton<INotifyIconService, NotifyIconService>();
        services.AddSingleton<IServiceKillSwitch, ServiceKillSwitch>();
        services.AddSingleton<ISplitTunnelingService, SplitTunnelingService>();
        services.AddSingleton<IServiceVPN, ServiceVPN>();
        services.AddSingleton<IServiceComet, ServiceComet>();
        services.AddSingleton<IGeoData, GeoData>();
        services.AddTransient<IServiceConnectChecker, ServiceConnectChecker>();
        services.AddSingleton<IWindowHelper, WindowHelper>();
        services.AddSingleton<IBestLocation, BestLocation>();
        services.AddSingleton<ISnowplowService, SnowplowService>();
        services.AddSingleton<IBackendService, BackendService>();
        services.AddSingleton<IBackendSynchronousRequestsService, BackendSynchronousRequestsService>();
        services.AddTransient<IBaseWebService, BaseWebService>();
        services.AddTransient<ISignatureVerifier, CertificateVerifier>();
        services.AddSingleton<IServiceUpdate, ServiceUpdate>();
        services.AddTransient<IUIFactory, UpdateViewModel>();
        services.AddSingleton<IPipeServer, PipeServer>();
        services.AddSingleton<IPipeClient, PipeClient>();
        services.AddTransient<IManagementPort, ManagementPort>();
        services.AddSingleton<ISession, Session>();
        services.AddSingleton<IConfig, Config>();
        services.AddSingleton<ICommandLine, CommandLine>();
        services.AddTransient<IRegistryService, RegistryService>();

        // Types registered without an interface must be resolved by their concrete class.
        services.AddSingleton<CustomerInfoProvider>();
        services.AddSingleton<AppLanguagesModel>();
        services.AddSingleton<TrafficCache>();
        services.AddSingleton<MessagesCache>();
        services.AddSingleton<SplitTunnelingCache>();
        services.AddSingleton<KillSwitchCache>();
        services.AddTransient<ChooseAppModel>();
        services.AddSingleton<IAccountDetailsModel, AccountDetailsModel>();
        services.AddSingleton<CurrentStateViewModel>();
        services.AddSingleton<TrafficManagerModel>();
        services.AddSingleton<NotificationCenterModel>();
        services.AddSingleton<ChooseWebsiteModel>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<WelcomeViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<NetworkIconStorage>();
        services.AddSingleton<CreateAccountViewModel>();
        services.AddSingleton<ControlTowerModel>();
        services.AddSingleton<AppFeatureShortcutsModel>();
        services.AddSingleton<KillSwitchShortcut>();
        services.AddSingleton<ProtocolShortcut>();
        services.AddSingleton<SmartRouteShortcut>();
        services.AddSingleton<ControlTowerShortcut>();
        services.AddSingleton<CustomerSkuService>();
        services.AddSingleton<WireguardIntegration>();
        services.AddSingleton<BackendEventBroadcaster>();
        services.AddSingleton<UserFireflyEventsListener>();
        services.AddSingleton<ControlTowerExternalAddressUpdater>();
        services.AddSingleton<DnsSettingsModel>();
        services.AddSingleton<ResetIkevViewModel>();
        _serviceProvider = services.BuildServiceProvider();
        // From here on, Ioc.Default and _serviceProvider return the same instances.
        Ioc.Default.ConfigureServices(_serviceProvider);
    }

    public void Dispose()
    {
        Dispose(true);
        // No finalizer is declared here, so suppression only matters for derived types that add
        // one.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only managed resources are held, so nothing is released when disposing is false.
        if (disposing)
        {
            // Disposing the container disposes its services: tray icon, kill switch, VPN, analytics.
            _serviceProvider?.Dispose();
            // The event and the mutex are disposed after the container, releasing this copy's hold
            // on the shared names.
            _mainWindowHandler?.Dispose();
            _instanceMutex?.Dispose();
        }
    }

    /// <summary>
    /// Subscribes onto events for handling unhandled exceptions in UI, other and async Tasks threads.
    /// </summary>
    private void UnhandledExceptionSubscription()
    {
        // Subscribes onto the event to handle unhandled exceptions in UI thread.
        Current.DispatcherUnhandledException += (_, e) =>
        {
            // Marking it handled keeps the dispatcher and the app running; the exception is only
            // logged.
            e.Handled = true;
            UnhandledExceptionHandler("DispatcherUnhandledException", e.Exception);
        };

        // Subscribes onto the event to handle unhandled exceptions in other threads.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Exceptions reaching this event cannot be recovered, so after logging the process is
            // restarted.
            UnhandledExceptionHandler("CurrentDomainUnhandledException", (Exception)e.ExceptionObject, true);
        };

        // Subscribes onto the event to handle unhandled exceptions in async Tasks threads.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved keeps the unobserved task exception from escalating further; it is only
            // logged.
            e.SetObserved();
            UnhandledExceptionHandler("UnobservedTaskException", e.Exception);
        };
    }

    /// <summary>
    /// Prints fatal log and exit.
    /// </summary>
    /// <param name="source">Method name where exception happens.</param>
    /// <param name="exception">Unhandled exception.</param>
    /// <param name="restart">Should service be restarted after unhandled exception.</param>
    private void UnhandledExceptionHandler(string source, Exception? exception, bool restart = false)
    {
        // A failure while logging is swallowed so the restart below is still reached.
        try
        {
            string result = $"APPLICATION FAILED! {source}, UNHANDLED EXCEPTION{Environment.NewLine}{exception}";
            _logger.Warn(result);
            if (exception is not null)
            {
                _logger.Fatal(exception);
            }
        }
        catch
        {
            // ignored
        }

        // Only the AppDomain handler passes restart as true.
        if (restart) ProcessUtils.Restart();
    }

    /// <summary>
    /// Any failure here is logged and startup continues without single-instance protection.
    /// </summary>
    private void SingleInstanceWatcher()
    {
        try
        {
            // The Global prefix makes the mutex visible across user sessions. The event name has
            // no prefix, so only copies in the same session can signal it.
            _instanceMutex = new Mutex(false, @"Global\" + UniqueEventName);
            _mainWindowHandler = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);
            // If we acquire the lock, we are the first instance. Otherwise, another instance is already running.
            bool isOnlyInstance;
            try
            {
                // A zero timeout tests ownership without blocking. The mutex is now owned by the
                // startup thread.
                isOnlyInstance = _instanceMutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // A copy killed on restart left the mutex; this instance now owns it.
                isOnlyInstance = true;
            }
            if (!isOnlyInstance)
            {
                // Raise event to pop up the main window when VpnApp is abruptly opened again.
                _mainWindowHandler.Set();
                // Environment.Exit ends the process at once, so the return is never reached.
                Environment.Exit(0);
                return;
            }

            // Runs for the process lifetime. Each Set releases exactly one WaitOne because the
            // event auto-resets. The message is sent on this worker thread, not the UI thread.
            new Task(() =>
            {
                while (_mainWindowHandler.WaitOne())
                    try
                    {
                        WeakReferenceMessenger.Default.Send<ShowMainWindowMessage>();
                    }
                    catch (Exception ex)
                    {
                        // Errors from receivers are logged so the loop keeps listening for later
                        // copies.
                        _logger.Error(ex);
                    }
            }).Start();
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

}
