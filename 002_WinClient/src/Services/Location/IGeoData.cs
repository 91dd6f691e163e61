/*
 * Holds the client's IP geodata, which Update refreshes asynchronously.
 */
using System.Threading.Tasks;
using WinClient.Common.Entities;

namespace WinClient.Services.Location
{
    public interface IGeoData
    {
        IpGeo ClientIpGeo { get; }
        Task Update();
    }
}
