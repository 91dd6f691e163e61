/*
 * Sets DisableIKENameEkuCheck to 1 under the RasMan parameters key in HKLM, creating the key if it
 * is absent. Any error, for example missing rights, is logged and swallowed.
 */
using NLog;

using Microsoft.Win32;

namespace WinClient.KillSwitch.Helpers;
internal static class RegistryHelper
{
    internal static void AddRegistryKeyToWorkIKEv2(Logger logger)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\RasMan\\Parameters");
            key?.SetValue("DisableIKENameEkuCheck", 1);
        }
        catch (Exception ex)
        {
            logger.Error(ex);
        }
    }
}
