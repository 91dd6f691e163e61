/*
 * Per-platform lists of protocol names, read from the JSON keys win, ios, macos, android and
 * firetv. Each list starts empty, so an absent key leaves it empty rather than null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WinClient.Common.Entities.Customer;

public class ProtocolsPriority
{
    [JsonProperty("win")]
    public List<string> Win { get; set; } = new ();

    [JsonProperty("ios")]
    public List<string> Ios { get; set; } = new ();

    [JsonProperty("macos")]
    public List<string> Macos { get; set; } = new ();

    [JsonProperty("android")]
    public List<string> Android { get; set; } = new ();

    [JsonProperty("firetv")]
    public List<string> Firetv { get; set; } = new ();
}
