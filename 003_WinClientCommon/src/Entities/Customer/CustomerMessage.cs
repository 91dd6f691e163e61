/*
 * Wraps the customer record under the JSON key "data", alongside the fields inherited from
 * BaseModel.
 */
using Newtonsoft.Json;

namespace WinClient.Common.Entities.Customer;

public class CustomerMessage : BaseModel
{
    [JsonProperty("data")]
    public CustomerData Data { get; set; }
} 
