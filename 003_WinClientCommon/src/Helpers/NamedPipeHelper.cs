using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WinClient.Common.Helpers
{
    public static class NamedPipeHelper
    {
        /// <summary>
        /// Lets every user read and write the service's pipe, with full control for the system.
        /// Null off Windows, where pipes take no ACL.
        /// </summary>
        public static PipeSecurity CreateSystemIOPipeSecurity()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return null;

            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }
    }
}
