/*
 * JSON model of call-to-action styling: the button text, its text color and its background color.
 */
using Newtonsoft.Json;

namespace WinClient.Serenity;

public class Styling
{
    [JsonProperty("cta_text")]
    public string CtaText { get; set; }

    [JsonProperty("cta_text_color")]
    public string CtaTextColor { get; set; }

    [JsonProperty("cta_text_bgcolor")]
    public string CtaTextBgcolor { get; set; }
}
