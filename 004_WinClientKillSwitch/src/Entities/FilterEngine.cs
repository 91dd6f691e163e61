/*
 * Holds the native filtering-engine handle that FilterManager builds on. Open loads the
 * kill-switch library from the executable's folder and obtains a handle, and Close releases it and
 * forgets the recorded filter GUIDs. A zero handle means closed, so repeated Open or Close calls
 * do nothing.
 */
using System.Globalization;
using NLog;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.KillSwitch.Helpers;

namespace WinClient.KillSwitch.Entities;

internal class FilterEngine
{
    protected readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    private IntPtr _engineHandle = IntPtr.Zero;

    protected nint Handle => _engineHandle;

    public bool IsOpened => _engineHandle != IntPtr.Zero;

    /// <summary>
    /// GUIDs of filters added by subclasses, so they can later be deleted one by one; Close empties
    /// this list without deleting those filters.
    /// </summary>
    protected List<Guid> _listFilterGuidWithoutBlock = [];

    public void Open()
    {
        if (IsOpened)
        {
            return;
        }

        DllHelper.InitDll(AboutApp.ExeFolder, NativeMethods.KillSwitchLibrary);
        
        // If the native call leaves the handle at zero, IsOpened stays false and the next Open
        // tries again, loading the library again as well.
        var result = NativeMethods.FilterEngineOpen(ref _engineHandle);
        _logger.Trace($"OpenEngine result {result}: engineHandle {_engineHandle}");
    }

    public void Close()
    {
        if (!IsOpened)
        {
            return;
        }

        var result = NativeMethods.FilterEngineClose(_engineHandle);
        _engineHandle = IntPtr.Zero;
        _listFilterGuidWithoutBlock.Clear();
        _logger.Trace($"CloseEngine result: {result.ToString(CultureInfo.InvariantCulture)}");
    }
}
