/*
 * Runs the VPN client's background process as a Windows service through Topshelf. Main hooks a
 * process-wide handler for unhandled exceptions and moves the working directory to the
 * executable's folder. It then hands control to HostFactory.Run, which builds one ServiceClass and
 * routes start, stop, shutdown and power events to it. Errors raised in the host or on any thread
 * are logged and end the process with exit code 1.
 */
using System;
using System.IO;
using NLog;
using Topshelf;
using Topshelf.Runtime;
using WinClient.Common;
using WinClient.Common.Helpers;

namespace WinClient.Service
{
    internal static class Program
    {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        private static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandle;
            string exeFolder = AboutApp.ExeFolder;
            _logger.Trace("Service current directory: " + exeFolder);
            // Windows services start with the system directory as their current directory, so
            // relative paths would otherwise resolve there.
            Directory.SetCurrentDirectory(exeFolder);

            HostFactory.Run(x =>
            {
                // The service manager starts the Event Log, LanmanServer and RpcSs services before
                // this one.
                x.DependsOnEventLog();
                x.DependsOn("LanmanServer");
                x.DependsOn("RpcSs");
                var appName = "CalroNex.Service";
                x.SetServiceName(appName);
                x.SetDescription(appName);
                x.SetDisplayName(appName);

                x.Service<ServiceClass>(s =>
                {
                    s.ConstructUsing(_ => new ServiceClass());
                    s.WhenStarted(tc => tc.Start());
                    s.WhenStopped(tc => tc.Stop());
                    s.WhenShutdown(tc => tc.Stop());
                    // Power events reach the service only because EnablePowerEvents is set below.
                    s.WhenPowerEvent((tc, control, args) => tc.PowerEvent(control, args));
                });

                x.EnablePowerEvents();
                x.RunAsLocalSystem();
                x.StartAutomatically();

                x.UnhandledExceptionPolicy = UnhandledExceptionPolicyCode.LogErrorAndStopService;
                x.OnException(ex =>
                {
                    _logger.Error(ex);
                    Environment.Exit(1);
                });

                // Only a crash triggers recovery: a restart one minute after the first and second
                // crashes, no action after the third, and a reset period of zero days for the
                // failure count.
                x.EnableServiceRecovery(r =>
                {
                    r.OnCrashOnly();
                    r.RestartService(1);
                    r.RestartService(1);
                    r.TakeNoAction();
                    r.SetResetPeriod(0);
                });

            });
        }

        /// <summary>
        /// Runs for exceptions no other code caught, on any thread; the finally block exits with
        /// code 1 even if the cast or the logging throws.
        /// </summary>
        private static void UnhandledExceptionHandle(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var exception = (Exception)e.ExceptionObject;
                _logger.Error(exception);
            }
            finally
            {
                Environment.Exit(1);
            }
        }
    }
}
