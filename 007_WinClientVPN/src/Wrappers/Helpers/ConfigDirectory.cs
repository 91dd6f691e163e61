/*
 * Resolves the machine-wide folder that holds VPN configuration and session files, and deletes
 * config-type files from it. Every read of Path rebuilds the folder path under
 * CommonApplicationData and creates the folder if it is absent. When the process runs as
 * administrator, the same read also restricts the folder to administrators. Failures are only
 * logged, so the path is returned even when the folder could not be created. Clean reads Path and
 * passes it to Remove with a fixed extension list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using WinClient.Common;
using WinClient.Common.Helpers;

namespace WinClient.VPN.Wrappers.Helpers;

public static class ConfigDirectory
{
    private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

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
                    configDirectory.RestrictToAdministrators();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex);
            }
            return configDirectory;
        }
    }

    public static void Clean()
    {
        // Each file is handled in its own try, so a file that cannot be unlocked or deleted is
        // logged and the remaining files are still processed.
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

                        // GetExtension keeps the leading dot, so "x.conf" gives ".conf". The match
                        // against the list is exact and case-sensitive.
                        if (extensions.Contains(extension))
                        {
                            // Permissions and the read-only attribute are reset first so that
                            // File.Delete is not refused because of them.
                            fileName.ReplacePermissionsToAllowAllUsers();
                            File.SetAttributes(fileName, FileAttributes.Normal);
                            File.Delete(fileName);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e);
                    }
                });
        }
        catch (Exception e)
        {
            _logger.Warn(e);
        }
    }
}
