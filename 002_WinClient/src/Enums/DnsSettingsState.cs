namespace WinClient.Enums
{
    /// <summary>
    /// What the Control Tower DNS check found (texts DnsServerChecking, DnsServerNotConfigured,
    /// DnsSettingsAreCorrect).
    /// </summary>
    public enum DnsSettingsState
    {
        Checking,
        NotConfigured,
        Correct
    }
}
