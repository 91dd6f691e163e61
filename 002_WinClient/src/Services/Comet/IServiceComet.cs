/*
 * Contract to start a subscription asynchronously and end it synchronously.
 */
using System.Threading.Tasks;

namespace WinClient.Services.Comet
{
    public interface IServiceComet
    {
        Task Subscribe();
        void Unsubscribe();
    }
}
