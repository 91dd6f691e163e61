namespace WinClient.Common.Enums;

/// <summary>
/// Kill switch command sent to the service. The client sends On, the service tests Enable: one
/// value.
/// </summary>
public enum KillSwitchState
{
    Off = 0,
    On = 1,
    Enable = On,
    LeakProtection = 2
}
