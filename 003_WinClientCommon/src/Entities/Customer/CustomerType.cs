namespace WinClient.Common.Entities.Customer;

/// <summary>
/// Customer tier. Paid and Free are other names for Premium and Freemium.
/// </summary>
public enum CustomerType
{
    Premium = 0,
    Paid = Premium,
    Freemium = 1,
    Free = Freemium,
    Overquota = 2
}
