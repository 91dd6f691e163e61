/*
 * Represents one executable in an application list as a bindable item keyed by its file path. The
 * display name is read lazily from the file's version description, falls back to the file name,
 * and is cached after the first read. The icon is also lazy. The first read returns null while a
 * background task extracts the associated icon. The bitmap is then built on the UI dispatcher and
 * announced through a property change, so bindings read it again. Equality and hashing compare the
 * raw path ignoring case, while CompareToPath first resolves both paths to full paths.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using NLog;
using WinClient.Common;
using WinClient.SplitTunneling.WinApi;
using Application = System.Windows.Application;

namespace WinClient.Controls.SmartRoute.AppList;

[DebuggerDisplay("Name: {Name}, FilePath: {FilePath}")]
public class ApplicationListItem : ObservableObject
{
        /// <summary>
        /// Cached bitmap that stays null until the dispatcher callback in Icon sets it. It remains
        /// null if the file is missing or extraction fails.
        /// </summary>
        private             System.Windows.Media.ImageSource _icon;
        private             string                           _name;
        private             bool                             _isSelected;
        private static      System.Windows.Media.ImageSource _defaultFileIcon;
        private static readonly Logger                 _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public ApplicationListItem(string filePath)
        {
                FilePath = filePath;
        }

        public string Name
        {
                get
                {
                        // An empty value counts as not cached, so if GetName yields an empty
                        // string, for example for an empty path, the lookup runs again on every
                        // read.
                        if (string.IsNullOrEmpty(_name))
                        {
                                return _name = GetName(FilePath);
                        }

                        return _name;
                }
        }

        public bool IsSelected
        {
                get => _isSelected;
                // Raises the notification on every assignment, even when the value does not
                // change.
                set
                {
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                }
        }

        public string FilePath { get; }

        /// <summary>
        /// Equality is a case-insensitive comparison of the raw FilePath, and so is the hash.
        /// </summary>
        public override bool Equals(object obj)
        {
                return obj is ApplicationListItem other &&
                       string.Equals(FilePath, other.FilePath, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
                // A null path hashes as empty, and using the same comparer as Equals keeps equal
                // items in the same hash bucket.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(FilePath ?? string.Empty);
        }

        public bool CompareToPath(string path)
        {
                if (string.IsNullOrEmpty(path))
                {
                        return false;
                }

                // Both sides go through GetFullPath, so relative segments resolve before
                // comparing. For example, C:\Apps\..\Apps\a.exe and c:\apps\A.EXE become the same
                // full path and compare equal ignoring case.
                var fullPath = System.IO.Path.GetFullPath(path);
                var ownFullPath = System.IO.Path.GetFullPath(FilePath);
                return string.Equals(fullPath, ownFullPath, StringComparison.OrdinalIgnoreCase);
        }


        public System.Windows.Media.ImageSource Icon
        {
                // Synchronized locks the instance for each read, but only around the cache check
                // and the task start, not the extraction itself.
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions
                                                                    .Synchronized)]
                get
                {
                        if (_icon != null)
                        {
                                return _icon;
                        }

                        // Each read made while _icon is still null starts another extraction task.
                        // Callers get null now and read the real icon after the PropertyChanged
                        // raised below.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                                try
                                {
                                        if (!System.IO.File.Exists(FilePath))
                                        {
                                                return;
                                        }

                                        var icon = System.Drawing.Icon.ExtractAssociatedIcon(FilePath);
                                        if (icon == null)
                                        {
                                                return;
                                        }

                                        // The BitmapSource is created inside a dispatcher callback
                                        // so it belongs to the UI thread that binds to it.
                                        Application.Current
                                                   .Dispatcher.BeginInvoke(new Action(() =>
                                                                                      {
                                                                                              try
                                                                                              {
                                                                                                      _icon =
                                                                                                              Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                                                                                                                      Int32Rect.Empty,
                                                                                                                      BitmapSizeOptions.FromEmptyOptions());
                                                                                                      OnPropertyChanged(nameof(Icon));
                                                                                              }
                                                                                              catch (Exception ex)
                                                                                              {
                                                                                                      _logger.Error(ex);
                                                                                              }
                                                                                              finally
                                                                                              {
                                                                                                      // The System.Drawing icon is disposed whether or not
                                                                                                      // conversion succeeded, because its handle is only
                                                                                                      // needed to build the bitmap.
                                                                                                      icon.Dispose();
                                                                                              }
                                                                                      }));
                                }
                                catch (Exception ex)
                                {
                                        // Failures on the background thread, such as an unreadable
                                        // file, are logged as warnings and leave the icon null.
                                        _logger.Warn(ex);
                                }
                        });

                        return _icon;
                }
        }

        /// <summary>
        /// Prefers the FileDescription from the version info. Otherwise it uses the file name
        /// without extension, so C:\Tools\app.exe with no description becomes app. Any exception
        /// during the lookup falls through to that fallback.
        /// </summary>
        private static string GetName(string filePath)
        {
                try
                {
                        using (Wow64Redirect.Block())
                        {
                                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                                if (!string.IsNullOrWhiteSpace(versionInfo.FileDescription))
                                {
                                        return versionInfo.FileDescription;
                                }
                        }
                }
                catch
                {
                        //ignore;
                }

                return System.IO.Path.GetFileNameWithoutExtension(filePath);
        }
}
