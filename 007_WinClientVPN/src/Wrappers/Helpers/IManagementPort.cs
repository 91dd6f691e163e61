/*
 * Supplies a management port number through the read-only Generate property.
 */
namespace WinClient.VPN.Wrappers.Helpers
{
	public interface IManagementPort
	{
		int Generate { get; }
	}
}
