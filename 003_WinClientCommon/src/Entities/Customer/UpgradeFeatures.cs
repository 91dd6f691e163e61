/*
 * Nullable feature flags read from JSON keys that contain spaces. A null flag means its key was
 * absent.
 */
using Newtonsoft.Json;

namespace WinClient.Common.Entities.Customer;

public class UpgradeFeatures
{
    /// <summary>
    /// A ready-made instance with all six flags set to true, shared by every user of this static
    /// field.
    /// </summary>
    public static UpgradeFeatures PremiumFeature = new() { UnlimitedData = true, UnlimitedSpeed = true, UnlimitedDevices = true, StreamingSupport = true, ZeroLog = true, AdBlocker = true };

    [JsonProperty("Unlimited Data")]
    public bool? UnlimitedData { get; set; }

    [JsonProperty("Unlimited Speed")]
    public bool? UnlimitedSpeed { get; set; }

    [JsonProperty("Unlimited Devices")]
    public bool? UnlimitedDevices { get; set; }

    [JsonProperty("Streaming Support")]
    public bool? StreamingSupport { get; set; }

    [JsonProperty("Zero-Log")]
    public bool? ZeroLog { get; set; }

    [JsonProperty("Ad Blocking")]
    public bool? AdBlocker { get; set; }
}
