namespace WinClient.Common.Interfaces
{
    /// <summary>
    /// Named values of the application's registry key.
    /// </summary>
    public interface IRegistryService
    {
        object GetValue(string name);

        void SetValue(string name, object value);
    }
}
