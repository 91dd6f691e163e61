namespace WinClient.Models.Caches
{
    /// <summary>
    /// VPN traffic counted on this device since the backend last reported the data left.
    /// </summary>
    public class TrafficCache : Cache<TrafficProxy>
    {
    }

    public class TrafficProxy
    {
        public long UsedBytes { get; set; }
    }
}
