/*
 * Derives a customer's tier, add-on access and best-location algorithm from the raw strings in
 * CustomerData. GetCustomerType is the base of the three Is checks, and HasControlTower builds on
 * IsPremium, so a change to tier matching changes all of them.
 */
using System;
using System.Linq;

namespace WinClient.Common.Entities.Customer;

public static class CustomerDataExtension
{
    public const string Premium = "PREMIUM";
    public const string Overquota = "OVERQUOTA";
    public const string Freemium = "FREE";
    private const string ControlTower = "CONTROLTOWER";
    private const string Disabled = "DISABLED";
    private const string Latency = "LATENCY";

    public static CustomerType GetCustomerType(this CustomerData data)
    {
        // A null customer or an empty sku counts as premium.
        if (data == null || string.IsNullOrEmpty(data.ClientType))
        {
            return CustomerType.Premium;
        }

        // The substring checks run FREE first, so a sku containing both FREE and OVERQUOTA counts
        // as free. For example, "freemium_monthly" gives Freemium and "premium_overquota" gives
        // Overquota.
        if (data.ClientType.IndexOf(Freemium, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return CustomerType.Freemium;
        }

        if (data.ClientType.IndexOf(Overquota, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return CustomerType.Overquota;
        }

        return CustomerType.Premium;
    } 
    
    public static bool IsPremium(this CustomerData data)
    {
        return data.GetCustomerType() == CustomerType.Premium;
    }
    
    public static bool IsOverquota(this CustomerData data)
    {
        return data.GetCustomerType() == CustomerType.Overquota;
    }
    
    public static bool IsFreemium(this CustomerData data)
    {
        return data.GetCustomerType() == CustomerType.Freemium;
    } 
    
    public static bool HasControlTower(this CustomerData data)
    {
        if (data.IsPremium())
        {
            // Add-on names must equal CONTROLTOWER exactly, case included. Customers who are not
            // premium get false even when the add-on is listed.
            return data.Addons?.Any(name => string.Equals(name, ControlTower, StringComparison.Ordinal)) ?? false;
        }

        return false;
    }

    public static bool IsControlTowerAvailable(this CustomerData data)
    {
        // Unlike HasControlTower, this ignores the tier and looks only at the offered add-ons.
        return data.AvailableAddons?.Any(name => string.Equals(name, ControlTower, StringComparison.Ordinal)) ?? false;
    }

    public static BestLocationAlgorithm? GetBestLocationAlgorithm(this CustomerData data)
    {
        // Null and whitespace-only values give null. DISABLED and LATENCY match case-insensitively
        // after trimming, and any other text, such as "geo" or "random", falls back to Geo.
        var value = (data.BestLocationAlgorithm ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (string.Equals(value, Disabled, StringComparison.OrdinalIgnoreCase))
        {
            return BestLocationAlgorithm.Disabled;
        }

        if (string.Equals(value, Latency, StringComparison.OrdinalIgnoreCase))
        {
            return BestLocationAlgorithm.Latency;
        }

        return BestLocationAlgorithm.Geo;
    }
}
