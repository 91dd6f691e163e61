/*
 * Loads a named native library from a given folder before any call into it. It throws
 * DllNotFoundException when the file is missing or when LoadLibrary returns zero.
 */
namespace WinClient.KillSwitch.Helpers;

internal static class DllHelper
{
    public static void InitDll(string folder, string libraryName)
    {
        var libraryPath = Path.Combine(folder, libraryName);
        if (!File.Exists(libraryPath))
        {
            throw new DllNotFoundException("File library is not exists: " + libraryName + ".");
        }

        if (NativeMethods.LoadLibrary(libraryPath) == IntPtr.Zero)
        {
            throw new DllNotFoundException("Failed to load binary: " + libraryName + ".");
        }
    }
}
