/*
 * Reads a JSON number or numeric string into a double whatever the culture's decimal separator. It
 * returns 0 for missing or unparsable input, and it logs and returns 0 when an exception is
 * thrown.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Threading;

namespace WinClient.Common.Entities.Converters;

public class DoubleJsonConverter : JsonConverter
{
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    public override bool CanConvert(Type objectType)
    {
        if (objectType == null)
        {
            return false;
        }

        return objectType.IsSubclassOf(typeof(double));
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        try
        {
            if (reader == null || reader.Value == null)
            {
                return 0d;
            }

            var serverValue = reader.Value.ToString();
            // Taken from the current thread's culture. Under a German culture it is a comma, and
            // under en-US it is already a dot.
            var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Swaps the current culture's decimal separator, and a comma, for a dot before parsing
            // as en-US, e.g. "31,4" reads as 31.4 under any culture.
            if (double.TryParse(serverValue.Replace(decimalSeparator, ".").Replace(",", "."), NumberStyles.Float, CultureInfo.GetCultureInfo("en-US"), out var parsedValue))
            {
                return parsedValue;
            }

            // Text such as "abc" or an empty string fails TryParse and yields 0, so bad input
            // reads as 0 instead of stopping deserialization.
            return 0d;
        }
        catch (Exception e)
        {
            _logger.Warn(e);
            return 0d;
        }
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // Writes the value's default string form using the current culture, so under a German
        // culture 31.4 is written as the JSON string "31,4".
        writer?.WriteValue($"{value}");
    }
}
