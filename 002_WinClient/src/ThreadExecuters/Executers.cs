using System;
using System.Windows;
using System.Windows.Threading;

namespace WinClient.ThreadExecuters
{
    public static class Executers
    {
        /// <summary>
        /// Runs the action on the UI thread and returns when it has run; inline when already on
        /// that thread or when there is no application dispatcher.
        /// </summary>
        public static void ExecuteInUiThreadSync(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = Application.Current?.Dispatcher;

            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action, priority);
        }
    }
}
