/*
 * Tells whether the current session is authorized.
 */
namespace WinClient.Services.Session
{
    public interface ISession
    {
        bool IsAuthorized { get; }
    }
}
