/*
 * Backs an app-picker list. CheckedApps is filled either from running processes, through Update on
 * a background task, or from executables the user picks with Browse. Update captures the calling
 * thread's dispatcher and scans processes off that thread. It then queues a clear and a sorted
 * re-fill of CheckedApps back onto that dispatcher, checking the previously selected items. The
 * _updating flag and _selectedItems are shared by Update, its task and ShowAllProcesses, which
 * repeats the last selection with the currently checked items merged in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using NLog;
using WinClient.Common.Helpers;
using WinClient.Controls.SmartRoute.AppList;
using WinClient.ThreadExecuters;
using System.Runtime.CompilerServices;
using WinClient.Resources;

namespace WinClient.Models
{
    public class ChooseAppModel : ChooseAppWebBaseModel
    {
        /// <summary>
        /// Set while a refresh is running so that overlapping Update calls return without starting
        /// a second scan; the task's finally block clears it.
        /// </summary>
        private bool _updating;
        private bool _isShowAllProcesses;
        private string _currentProcessPath;

        public override string Title => Localization.AddApps;

        private readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();

        private string _lastSelectedDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// The last selection passed to Update, which ShowAllProcesses reuses. It is never null
        /// because Update replaces null with an empty array.
        /// </summary>
        private ApplicationListItem[] _selectedItems = Array.Empty<ApplicationListItem>();

        /// <summary>
        /// Resolved on first read and cached; an empty result is retried on the next read. Browse
        /// uses it to keep the client's own executable out of the list.
        /// </summary>
        private string CurrentProcessPath
        {
            get
            {
                if (string.IsNullOrEmpty(_currentProcessPath))
                {
                    _currentProcessPath = ProcessHelper.GetProcessFilePath((uint)Process.GetCurrentProcess().Id);
                }
                return _currentProcessPath;
            }
        }

        /// <summary>
        /// Starts true so the view shows loading until the first refresh finishes.
        /// </summary>
        private bool _isLoading = true;

        public ObservableCollection<ApplicationListItem> CheckedApps { get; }

        public ChooseAppModel()
        {
            CheckedApps = new ObservableCollection<ApplicationListItem>();
        }

        public bool IsShowAllProcesses
        {
            get => _isShowAllProcesses;
            set
            {
                _isShowAllProcesses = value;
                base.OnPropertyChanged(nameof(IsShowAllProcesses));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                // The setter is called from Update's background task, so the change notification
                // is sent synchronously on the UI thread before the task continues.
                Executers.ExecuteInUiThreadSync(() =>
                {
                    base.OnPropertyChanged(nameof(IsLoading));
                }, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Each read creates a new command instance.
        /// </summary>
        public System.Windows.Input.ICommand ShowAllProcessesCommand =>
            new CommunityToolkit.Mvvm.Input.RelayCommand(ShowAllProcesses);

        public System.Windows.Input.ICommand BrowseCommand =>
            new CommunityToolkit.Mvvm.Input.RelayCommand(Browse);

        private void ShowAllProcesses()
        {
            // Passes true so that the items currently checked in the list are merged into the
            // stored selection before the rescan.
            Update(_selectedItems, true);
        }

        private void Browse()
        {
            try
            {
                var dialog = new System.Windows.Forms.OpenFileDialog
                {
                    InitialDirectory = _lastSelectedDir,
                    Multiselect = true,
                    Filter = Localization.ExecutableFiles + " (*.exe)|*.exe|" + Localization.AllFiles + " (*.*)|*.*"
                };

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    foreach (var filePath in dialog.FileNames)
                    {
                        // The client's own executable and any path containing the fixed name below
                        // are skipped.
                        if (filePath == CurrentProcessPath)
                        {
                            continue;
                        }
                        if (filePath.Contains("TorneriaVPN"))
                        {
                            continue;
                        }
                        // An existing entry is re-checked rather than duplicated, so picking the
                        // same file twice leaves one item.
                        var existing = CheckedApps.FirstOrDefault(i => i.CompareToPath(filePath));
                        if (existing == null)
                        {
                            var item = new ApplicationListItem(filePath) { IsSelected = true };
                            CheckedApps.Add(item);
                        }
                        else
                        {
                            existing.IsSelected = true;
                        }
                    }

                    // The next dialog opens in the folder of the first picked file.
                    _lastSelectedDir = Path.GetDirectoryName(dialog.FileNames.FirstOrDefault());
                }
            }
            catch (Exception e)
            {
                // Dialog or list errors are logged and swallowed, and any items added before the
                // error stay in the list.
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Synchronized locks the instance, so two callers cannot both pass the _updating check.
        /// The lock is released once the task is started, not when the task finishes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Update(ApplicationListItem[] selectedItems, bool showAllProcesses)
        {
            if (_updating)
            {
                return;
            }
            _updating = true;
            // Update must be called on the UI thread, because this dispatcher is where CheckedApps
            // is later read and changed.
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Null becomes an empty array, so RefreshApps can search it without checks.
            _selectedItems = selectedItems ??= Array.Empty<ApplicationListItem>();

            Task.Factory.StartNew(() =>
            {
                try
                {
                    IsLoading = true;
                    RefreshApps(dispatcher, selectedItems, showAllProcesses);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                finally
                {
                    // Reset even when the scan throws, so later Update calls are not blocked.
                    _updating = false;
                    IsLoading = false;
                }
            });
        }

        private void RefreshApps(Dispatcher dispatcher, ApplicationListItem[] selectedItems, bool showAllProcesses)
        {
            if (showAllProcesses)
            {
                // Reads the checked items synchronously on the UI thread. For example, a stored
                // selection {A} and checked items {A, B} give {A, B}.
                var checkedItems = dispatcher.Invoke(() => CheckedApps.Where(c => c.IsSelected).ToArray());
                selectedItems = selectedItems.Union(checkedItems).ToArray();
            }

            // The clear is queued, not run immediately. It still runs before the re-fill queued
            // below, because both go to the same dispatcher at the same priority.
            dispatcher.BeginInvoke(() =>
            {
                CheckedApps.Clear();
            });

            var newApps = new HashSet<ApplicationListItem>();
            var selectedApps = new HashSet<ApplicationListItem>();
            var currentProcessId = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // The window filter reads the IsShowAllProcesses property, not the
                    // showAllProcesses argument; while the property is false, processes without a
                    // main window are left out.
                    if (!IsShowAllProcesses && process.MainWindowHandle == IntPtr.Zero)
                    {
                        continue;
                    }
                    if (process.Id == currentProcessId)
                    {
                        continue;
                    }

                    // A process whose path is empty is skipped. A process that throws here is
                    // logged as a warning and skipped.
                    var processPath = ProcessHelper.GetProcessFilePath((uint)process.Id);
                    if (string.IsNullOrEmpty(processPath))
                    {
                        continue;
                    }
                    processPath = Path.GetFullPath(processPath);

                    // Matching is by path through CompareToPath. A match reuses the stored item
                    // object instead of creating a new one.
                    var selected = Array.Find(selectedItems, i => i.CompareToPath(processPath));
                    if (selected == null)
                    {
                        selected = new ApplicationListItem(processPath);
                        newApps.Add(selected);
                    }
                    else
                    {
                        selectedApps.Add(selected);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(e.Message);
                }
            }

            // Runs on the UI thread after the clear. Selected items are checked first, and then
            // new and selected items are added together, sorted by Name.
            dispatcher.BeginInvoke(() =>
            {
                foreach (var app in selectedApps.OrderBy(i => i.Name))
                {
                    app.IsSelected = true;
                }

                foreach (var app in newApps.Union(selectedApps).OrderBy(i => i.Name))
                {
                    CheckedApps.Add(app);
                }
            });
        }
    }
}
