/*
 * Receives per-user CometD messages and applies them to CustomerInfoProvider. Subscribe needs an
 * authorized session and a non-null client, and it subscribes this listener on a channel derived
 * from the configured username. Each received message is deserialized into a FireflyMessage. Its
 * customer data then gets the provider's current addons, and the styling and customer updates are
 * applied separately.
 */
using Cometd.Bayeux;
using Cometd.Bayeux.Client;
using Cometd.Client;
using NLog;
using Newtonsoft.Json;
using WinClient.Common;
using WinClient.Common.Interfaces;
using WinClient.Common.Entities.Customer;
using WinClient.Helpers;
using WinClient.Providers;
using WinClient.Services.Session;

namespace WinClient.Serenity;

public sealed class UserFireflyEventsListener(IConfig config, ISession session, CustomerInfoProvider customerInfoProvider) : IMessageListener
{
    private readonly IConfig _config = config;
    private readonly ISession _session = session;
    private readonly CustomerInfoProvider _customerInfoProvider = customerInfoProvider;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public void Subscribe(BayeuxClient client)
    {
        if (!_session.IsAuthorized)
        {
            _logger.Warn("UserFireflyEventsListener Subscribe canceled - username is null");
            return;
        }

        try
        {
            var channelName = EncryptionUtils.GetChannelName(_config.Username);

            // An empty derived name or a null client leaves the listener unsubscribed, and nothing
            // is logged.
            if (!string.IsNullOrEmpty(channelName) && client != null)
            {
                client.GetChannel("/" + channelName)
                    .Subscribe(this);
            }
        }
        catch (System.Exception e)
        {
            _logger.Warn(e);
        }
    }
    
    void IMessageListener.OnMessage(IClientSessionChannel channel, IMessage transportMessage)
    {
        // No try block surrounds this deserialization, so a JSON exception leaves this method.
        var message = JsonConvert.DeserializeObject<FireflyMessage>(transportMessage.ToString());
        if (message?.Data != null)
        {
            Handle(PreHandle(message.Data));
        }
    }
    
    /// <summary>
    /// Overwrites the message's addon fields with the provider's current values, so UpdateData
    /// receives the addons the provider already holds.
    /// </summary>
    private DataSection PreHandle(DataSection data)
    {
        if (data?.Customer != null)
        {
            data.Customer.AvailableAddons = _customerInfoProvider.AvailableAddons;
            data.Customer.Addons = _customerInfoProvider.Addons;
        }
        return data;
    }

    private void Handle(DataSection data)
    {
        var styling = data.Styling;
        var user = data.Customer;
        
        // Separate try blocks let the customer data update still run when the style update throws.
        try
        {
            if (styling != null)
                _customerInfoProvider.UpdateStyle(data.Styling, data);
        }
        catch (System.Exception e)
        {
            _logger.Error(e);
        }

        try
        {
            if (user != null)
                _customerInfoProvider.UpdateData(user, data);
        }
        catch (System.Exception e)
        {
            _logger.Error(e);
        }
    }
}
