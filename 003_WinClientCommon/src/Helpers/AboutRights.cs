using System.Security.Principal;

namespace WinClient.Common.Helpers
{
    public static class AboutRights
    {
        /// <summary>
        /// True when the process runs elevated (in the Administrators role).
        /// </summary>
        public static bool IsAdministrator
        {
            get
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
