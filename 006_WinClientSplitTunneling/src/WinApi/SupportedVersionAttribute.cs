/*
 * Attribute that tags a member with a given SupportedVersion value.
 */
namespace WinClient.SplitTunneling.WinApi
{
    public sealed class SupportedVersionAttribute(SupportedVersion version) : Attribute
    {
        public SupportedVersion Version { get; } = version;
    }
}
