using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using NLog;
using WinClient.Common;
using WinClient.ThreadExecuters;

namespace WinClient.DataModel
{
    /// <summary>
    /// Observable base of the models bound to views: change notification by name, UI-thread
    /// execution and a logger named after the derived class.
    /// </summary>
    public abstract class ExtendedViewModelBase : ObservableObject
    {
        protected readonly Logger _logger;

        protected ExtendedViewModelBase()
        {
            _logger = ApplicationDataManager.Instance.GetLogger(GetType().FullName);
        }

        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void RunDispatcher(Action action)
        {
            Executers.ExecuteInUiThreadSync(action);
        }
    }
}
