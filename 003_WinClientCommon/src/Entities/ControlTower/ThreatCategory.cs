/*
 * Describes one threat category as read from JSON: its name and localized name, descriptions, icon
 * name, public name and a list of DNS zones.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace WinClient.Common.Entities.ControlTower;

[DebuggerDisplay("Name: {CategoryNameTranslated} ({ThreatNameTranslated}), Icon: {IconName}")]
public class ThreatCategory
{
    [JsonProperty("description")]
    public string Description { get; set; }   
    
    [JsonProperty("category")]
    public string CategoryName { get; set; }
    
    [JsonProperty("category_local")]
    public string CategoryNameTranslated { get; set; }
    
    [JsonProperty("category_description")]
    public string CategoryDescription { get; set; }

    [JsonProperty("icon")]
    public string IconName { get; set; }
    
    [JsonProperty("public_name")]
    public string ThreatNameTranslated { get; set; }
    
    /// <summary>
    /// Takes any JSON array of strings, and stays null when the key is absent.
    /// </summary>
    [JsonProperty("power_dns_zone")]
    public IEnumerable<string> PowerDnsZones { get; set; }
}
