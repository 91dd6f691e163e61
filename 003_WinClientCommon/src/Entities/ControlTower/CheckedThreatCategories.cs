/*
 * A list of category ids that Newtonsoft reads through CheckedThreatCategoryConverter, which
 * builds it from a JSON object of id-to-flag pairs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using WinClient.Common.Entities.Converters;

namespace WinClient.Common.Entities.ControlTower;

[JsonConverter(typeof(CheckedThreatCategoryConverter))]
public class CheckedThreatCategories : List<string>
{
    public CheckedThreatCategories()
    {
    }

    public CheckedThreatCategories(string[] checkedCategories) : base(checkedCategories)
    {
    }
}
