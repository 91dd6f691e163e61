/*
 * Status, error message and error code of a WireGuard reply.
 */
namespace WinClient.Common.Entities;

public class WireguardResponse
{
    public string Status { get; set; }
    public string Errmsg { get; set; }
    public string ErrorCode { get; set; }
}
