using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.Tiger;

namespace WinClient.VPN.Wrappers.Helpers;

public static class ConfigDirectory
{
    private static readonly Tigger _tigger = ApplicationDataManager.Instance.GetCurrentClassTigger();

    public static string Path
    {
        get
        {
            var configDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TorneriaVPN");
            try
            {
                if (!Directory.Exists(configDirectory))
                {
                    Directory.CreateDirectory(configDirectory);
                }

                if (AboutRights.IsAdministrator)
                {
                    RestrictToAdministrators(configDirectory);
                }
            }
            catch (Exception ex)
            {
                _tigger.Warn(ex);
            }
            return configDirectory;
        }
    }

    /// <summary>
    /// Leaves the folder, which holds tunnel configs and keys, and by inheritance its files to the
    /// system and administrators alone. ACLs exist only on Windows; elsewhere it does nothing.
    /// </summary>
    public static void RestrictToAdministrators(string folder)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;

        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var security = new DirectorySecurity();
        security.SetOwner(administrators);
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), administrators })
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        Directory.SetAccessControl(folder, security);
    }

    public static void Clean()
    {
        Remove(Path, new List<string> { ".ovpn", ".pass", ".conf", ".bin" });
    }

    private static void Remove(string folder, List<string> extensions)
    {
        try
        {
            Directory
                .EnumerateFiles(folder)
                .ToList()
                .ForEach(fileName =>
                {
                    try
                    {
                        var extension = System.IO.Path.GetExtension(fileName);
                        if (fileName == null || extension == null)
                            return;

                        if (extensions.Contains(extension))
                        {
                            fileName.ReplacePermissionsToAllowAllUsers();
                            File.SetAttributes(fileName, FileAttributes.Normal);
                            File.Delete(fileName);
                        }
                    }
                    catch (Exception e)
                    {
                        _tigger.Warn(e);
                    }
                });
        }
        catch (Exception e)
        {
            _tigger.Warn(e);
        }
    }
}
