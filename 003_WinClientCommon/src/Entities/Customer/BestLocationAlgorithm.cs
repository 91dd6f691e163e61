namespace WinClient.Common.Entities.Customer;

/// <summary>
/// How the best location is picked: by distance (Geo, the default), by ping (Latency), or the
/// nearest available city (Disabled). Each has the other names its callers use.
/// </summary>
public enum BestLocationAlgorithm
{
    Geo = 0,
    GeoLocation = Geo,
    Latency = 1,
    BestLatency = Latency,
    Ping = Latency,
    Disabled = 2,
    NearestAvailableCity = Disabled
}
