/*
 * Deserialized payload of a Firefly message: the inherited event fields plus email, username and
 * customer data.
 */
using Newtonsoft.Json;
using WinClient.Common.Entities.Customer;

namespace WinClient.Serenity;

public class DataSection : EventPart
{
    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("customer")]
    public CustomerData Customer { get; set; }

    [JsonProperty("username")]
    public string Username { get; set; }
}
