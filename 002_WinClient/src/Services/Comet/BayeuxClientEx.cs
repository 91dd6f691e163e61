/*
 * BayeuxClient subclass whose OnFailure override has an empty body, replacing the base handling of
 * the passed exception and messages.
 */
using System.Collections.Generic;
using Cometd.Bayeux;
using Cometd.Client;
using Cometd.Client.Transport;

namespace WinClient.Services.Comet;

public class BayeuxClientEx : BayeuxClient
{
    public BayeuxClientEx(string url, IList<ClientTransport> transports) : base(url, transports) { }

    public override void OnFailure(System.Exception exception, IList<IMessage> messages)
    {
    }
}
