/*
 * Reduces a JSON array to one bool. The result is true when the array is empty, or when any
 * element contains the server type given to the constructor, compared case-insensitively.
 */
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace WinClient.Common.Entities.Converters;

public class ListToBoolConverter : JsonConverter
{
    private readonly string _serverType;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public ListToBoolConverter(string serverType)
    {
        _serverType = serverType;
    }
    
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        try
        {
            if (reader == null)
            {
                return true;
            }

            var serverValues = JArray.Load(reader);
            // Matches substrings. With server type "wg", ["WG", "openvpn"] gives true, ["openvpn"]
            // gives false, and [] gives true.
            return (serverValues.Count == 0) ? true : serverValues.Any(s => s.ToString().IndexOf(_serverType, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch (Exception ex)
        {
            // A non-array token makes JArray.Load throw, and a null server type with a non-empty
            // array throws inside IndexOf. Both cases end as true.
            _logger.Warn(ex);
            return true;
        }
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        writer?.WriteValue($"{value}");
    }

    public override bool CanWrite => false;

    /// <summary>
    /// Returning false means Newtonsoft never picks this converter from a converters list, so it
    /// applies only where it is attached directly.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        return false;
    }
} 
