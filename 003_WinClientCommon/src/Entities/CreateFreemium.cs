/*
 * Reply to free account creation: the common envelope plus a success flag.
 */
using Newtonsoft.Json;

namespace WinClient.Common.Entities;

public class CreateFreemium : BaseModel
{
    [JsonProperty("success")]
    public bool Success { get; set; }
}
