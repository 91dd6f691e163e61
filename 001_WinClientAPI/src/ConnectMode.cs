/*
 * Two values: Domain is 0, and Ip takes the next value, 1.
 */
namespace WinClient.API
{
    public enum ConnectMode
    {
        Domain = 0,

        Ip
    }
}
