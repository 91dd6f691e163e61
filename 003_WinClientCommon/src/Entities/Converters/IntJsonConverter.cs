/*
 * Reads a JSON integer or numeric string into an int. It falls back to 0 for missing or unparsable
 * values, and logs thrown exceptions before returning 0.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace WinClient.Common.Entities.Converters;

public class IntJsonConverter : JsonConverter
{
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    public override bool CanConvert(Type objectType)
    {
        if (objectType == null)
        {
            return false;
        }

        return objectType.IsSubclassOf(typeof(int));
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        try
        {
            if (reader == null || reader.Value == null)
            {
                return 0;
            }

            // Converts the raw value with the invariant culture and parses with NumberStyles.Any.
            // So "42", " 42 " and "1,000" parse, while "4.5" or a value beyond int range yields 0.
            if (int.TryParse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedValue))
            {
                return parsedValue;
            }

            return 0;
        }
        catch (Exception e)
        {
            _logger.Warn(e);
            return 0;
        }
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // Writes the value as a JSON string, so 42 becomes "42".
        writer?.WriteValue($"{value}");
    }
}
