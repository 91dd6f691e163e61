using Newtonsoft.Json;

namespace WinClient.Common.Entities.Customer;

/// <summary>
/// Response envelope holding a status string and the customer data.
/// </summary>
public class CustomerMessage : BaseModel
{
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("data")]
    public CustomerData Data { get; set; }
} 
