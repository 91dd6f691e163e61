/*
 * Answers whether the user counts as signed in: the stored user name, password and access token
 * must all be non-empty, and no welcome, create-account or login window may be open. The check
 * runs through the UI-thread executer because it reads the application's window collection. The
 * calling thread waits on an event for the outcome.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using NLog;
using WinClient.Common;
using WinClient.Common.Interfaces;
using WinClient.ThreadExecuters;
using WinClient.View;

namespace WinClient.Services.Session
{
    /// <summary>
    /// The object helps to control the session.
    /// </summary>
    public class Session : ISession
    {
        private readonly IConfig _config;
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Constructs <see cref="Session"/> instance.
        /// </summary>
        /// <param name="config">Configuration.</param>
        public Session(IConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Each read builds a fresh answer and nothing is cached, so a changed credential or a
        /// closed window is seen on the next read.
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                // The event hands the outcome back from the UI-thread action to this caller, and
                // it is disposed only after the wait has returned.
                using (var resultEvent = new AutoResetEvent(false))
                {
                    // Stays false if any read inside the action throws, so a failed check reports
                    // not authorized.
                    var result = false;

                    Executers.ExecuteInUiThreadSync(() =>
                                                    {
                                                        try
                                                        {
                                                            var isNameExists = !String.IsNullOrEmpty(_config.Username);
                                                            var isPasswordExists = !String.IsNullOrEmpty(_config.Password);
                                                            var isAccessTokenExists = !String.IsNullOrEmpty(_config.AccessToken);
                                                            // Each of these flags is true when
                                                            // no window of that type exists; a missing
                                                            // application also counts as no window.
                                                            var noWelcomeWindow = Application.Current?.Windows?.OfType<WelcomeWindow>().Any() != true;
                                                            var noCreateAccountWindow = Application.Current?.Windows?.OfType<CreateAccountWindow>()
                                                                                                              .Any() != true;
                                                            var noLoginWindow = Application.Current?.Windows?.OfType<LoginWindow>().Any() != true;
                                                            // Example: with all three values set and only the
                                                            // current state window open, the result is true; an
                                                            // open login window alone turns it false, even with
                                                            // valid credentials.
                                                            result = isNameExists
                                                                     && isPasswordExists
                                                                     && isAccessTokenExists
                                                                     // this part checks if the window is not displayed then returns true.
                                                                     && noWelcomeWindow
                                                                     && noCreateAccountWindow
                                                                     && noLoginWindow;
                                                        }
                                                        finally
                                                        {
                                                            // Set in finally so that the wait below is released
                                                            // even when the check throws.
                                                            resultEvent.Set();
                                                        }
                                                    },
                                                    DispatcherPriority.Normal);

                    // Blocks until the action has signalled, and result is read only after that
                    // point.
                    resultEvent.WaitOne();
                    return result;
                }
            }
        }
    }
}
