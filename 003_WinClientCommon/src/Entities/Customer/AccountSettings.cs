/*
 * Account plan details read from JSON: the current plan with its features, the upgrade offer's
 * text, button label and features, a title, and the flags that say whether to show features and
 * upgrade information.
 */
using Newtonsoft.Json;

namespace WinClient.Common.Entities.Customer;

public class AccountSettings
{
    [JsonProperty("current_plan")]
    public string CurrentPlan { get; set; }

    [JsonProperty("plan_features")]
    public UpgradeFeatures PlanFeatures { get; set; }

    [JsonProperty("show_features")]
    public bool ShowFeatures { get; set; }

    [JsonProperty("upgrade_text")]
    public string UpgradeText { get; set; }

    [JsonProperty("upgrade_features")]
    public UpgradeFeatures UpgradeFeatures { get; set; }

    [JsonProperty("upgrade_button")]
    public string UpgradeButton { get; set; }

    [JsonProperty("show_upgrade_info")] 
    public bool ShowUpgradeInfo { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }
}
