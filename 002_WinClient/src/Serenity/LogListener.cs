/*
 * CometD message listener whose OnMessage has an empty body, so the messages it receives get no
 * handling.
 */
using NLog;
using WinClient.Common;
using Cometd.Bayeux.Client;
using Cometd.Bayeux;

namespace WinClient.Serenity;

internal class LogListener : IMessageListener
{
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public void OnMessage(IClientSessionChannel channel, IMessage message)
    {
    }
}
