// Shim over the served Topshelf 3.1.4: the later Topshelf members that the service's Program calls
// (power events, exception policy and callback, the "no action" recovery step), built on what 3.1.4 and .NET offer.
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Topshelf.HostConfigurators;
using Topshelf.Runtime.Windows;
using Topshelf.ServiceConfigurators;

namespace Topshelf
{
    public enum PowerEventCode
    {
        ResumeSuspend = 7,
    }

    public enum UnhandledExceptionPolicyCode
    {
        LogErrorAndStopService,
    }

    public class PowerEventArguments
    {
        public PowerEventArguments(PowerEventCode eventCode)
        {
            EventCode = eventCode;
        }

        public PowerEventCode EventCode { get; }
    }

    public static class TopshelfShim
    {
        private static bool _powerEventsEnabled;

        extension(HostConfigurator configurator)
        {
            /// <summary>
            /// 3.1.4 hosts always log an unhandled exception and stop the service, the one policy the service sets.
            /// </summary>
            public UnhandledExceptionPolicyCode UnhandledExceptionPolicy
            {
                set { }
            }
        }

        public static void EnablePowerEvents(this HostConfigurator configurator)
        {
            _powerEventsEnabled = true;
        }

        /// <summary>
        /// 3.1.4 hands no power events to a service, so the started service gets the resume that
        /// SystemEvents.PowerModeChanged raises. 3.1.4 keeps the start callback only in a private field.
        /// </summary>
        public static void WhenPowerEvent<T>(this ServiceConfigurator<T> configurator, Func<T, HostControl, PowerEventArguments, bool> powerEvent)
            where T : class
        {
            var start = (Func<T, HostControl, bool>)configurator.GetType()
                .GetField("_start", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configurator);
            configurator.WhenStarted((service, control) =>
            {
                if (_powerEventsEnabled)
                {
                    PowerModeChangedEventHandler resume = (sender, e) =>
                    {
                        if (e.Mode == PowerModes.Resume)
                        {
                            powerEvent(service, control, new PowerEventArguments(PowerEventCode.ResumeSuspend));
                        }
                    };

                    // A Windows service has no message pump: there the event needs a hidden window and a message loop
                    // on a thread of its own.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        var hiddenForm = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized };
                        hiddenForm.Load += (sender, e) => SystemEvents.PowerModeChanged += resume;
                        new Thread(() => Application.Run(hiddenForm)) { IsBackground = true }.Start();
                    }
                    else
                    {
                        SystemEvents.PowerModeChanged += resume;
                    }
                }

                return start(service, control);
            });
        }

        public static HostConfigurator OnException(this HostConfigurator configurator, Action<Exception> callback)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => callback((Exception)e.ExceptionObject);
            return configurator;
        }

        /// <summary>
        /// Adds a recovery step that does nothing; 3.1.4 has no public way to add one.
        /// </summary>
        public static ServiceRecoveryConfigurator TakeNoAction(this ServiceRecoveryConfigurator configurator)
        {
            var options = (ServiceRecoveryOptions)configurator.GetType()
                .GetProperty("Options", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configurator);
            options.AddAction(new NoActionRecoveryAction());
            return configurator;
        }

        private class NoActionRecoveryAction : ServiceRecoveryAction
        {
            public NoActionRecoveryAction()
                : base(0)
            {
            }

            public override NativeMethods.SC_ACTION GetAction()
            {
                return new NativeMethods.SC_ACTION { Type = (int)NativeMethods.SC_ACTION_TYPE.None, Delay = Delay };
            }
        }
    }
}
