using Microsoft.Win32;
using WinClient.Common.Interfaces;

namespace WinClient.Common.Helpers
{
    /// <summary>
    /// Values under HKEY_CURRENT_USER\SOFTWARE\{company}\{product}. A missing value reads as null.
    /// </summary>
    public class RegistryService : IRegistryService
    {
        public static readonly string KeyPath = $@"SOFTWARE\{Constants.COMPANYNAME}\{Constants.PRODUCTNAME}";

        public object GetValue(string name)
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return key?.GetValue(name);
        }

        /// <summary>
        /// A null value removes the name.
        /// </summary>
        public void SetValue(string name, object value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (value is null)
                key.DeleteValue(name, false);
            else
                key.SetValue(name, value);
        }
    }
}
