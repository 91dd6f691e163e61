using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WinClient.Common.Helpers
{
    public static class FileSecurityExtension
    {
        /// <summary>
        /// Gives all users full control of a file or folder (inherited by a folder's content), so
        /// processes of other accounts can write there. ACLs exist only on Windows; elsewhere it
        /// does nothing.
        /// </summary>
        public static void ReplacePermissionsToAllowAllUsers(this string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            if (Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                var security = directory.GetAccessControl();
                security.SetAccessRule(new FileSystemAccessRule(users, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow));
                directory.SetAccessControl(security);
            }
            else if (File.Exists(path))
            {
                var file = new FileInfo(path);
                var security = file.GetAccessControl();
                security.SetAccessRule(new FileSystemAccessRule(users, FileSystemRights.FullControl, AccessControlType.Allow));
                file.SetAccessControl(security);
            }
        }

        /// <summary>
        /// Leaves a folder, and by inheritance its files, to the system and administrators alone, as
        /// for one that holds tunnel configs and keys. ACLs exist only on Windows; elsewhere it does
        /// nothing.
        /// </summary>
        public static void RestrictToAdministrators(this string path)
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
            Directory.SetAccessControl(path, security);
        }

        /// <summary>
        /// Clears read-only, hidden and system flags of an existing file.
        /// </summary>
        public static void RemoveFileAttributes(string path)
        {
            if (File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);
        }
    }
}
