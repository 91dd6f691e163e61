/*
 * Turns a JSON object into a CheckedThreatCategories. Its property names are category ids and its
 * values are flags, and only the ids whose flag reads as true are kept.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using WinClient.Common.Entities.ControlTower;

namespace WinClient.Common.Entities.Converters;

public class CheckedThreatCategoryConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(CheckedThreatCategories);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
        JsonSerializer serializer)
    {
        // Loads the whole current token as an object, so a JSON array or a primitive here makes
        // JObject.Load throw.
        var token = JObject.Load(reader);
        var checkedCategories = new List<string>();

        foreach (var item in token)
        {
            var categoryId = item.Key;
            var checkedProperty = item.Value;

            if (checkedProperty == null)
                continue;

            // The value is turned into a string before bool.TryParse, so JSON true and the strings
            // "true" or "True" pass. For example, {"7": true, "9": "false", "4": 1} yields ["7"],
            // because "1" does not parse as a bool.
            var stringValue = checkedProperty.Value<object>()?.ToString();
            if (bool.TryParse(stringValue,out var boolValue))
            {
                if (boolValue)
                {
                    // Keeps each id only once in the result.
                    if (!checkedCategories.Contains(categoryId))
                        checkedCategories.Add(categoryId);
                }
            }
        }

        return new CheckedThreatCategories(checkedCategories.ToArray());
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
    }
}
