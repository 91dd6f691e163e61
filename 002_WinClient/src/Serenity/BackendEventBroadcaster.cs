/*
 * Relays customer-data change events from CustomerInfoProvider to the default weak-reference
 * messenger. The action flags on each change choose which messages are sent, so one event can send
 * several. Exceptions are logged and are not passed back to the event source.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.Common;
using WinClient.Messages;
using WinClient.Providers;

namespace WinClient.Serenity;

public sealed class BackendEventBroadcaster(CustomerInfoProvider customerInfo) : IDisposable
{
    private readonly CustomerInfoProvider _customerInfo = customerInfo;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    
    public void Subscribe()
    {
        // Removing the handler first means repeated Subscribe calls attach it only once, so no
        // message is sent twice.
        Unsubscribe();
        _customerInfo.DataChanged += CustomerInfoDataChanged;
    }

    public void Unsubscribe()
    {
        _customerInfo.DataChanged -= CustomerInfoDataChanged;
    }

    private void CustomerInfoDataChanged(object sender, EventArguments args)
    {
        try
        {
            if (args == null)
                return;

            EventPart part = args.EventPart;
            var data = args.Data;
            
            if (part == null || data == null)
                return;

            // Either limit sends a disconnect as well as the specific message sent below.
            if (part.OutPeriod || part.OutTraffic)
                SendMessage(new DisconnectMessage());

            if (part.PasswordReset)
                SendMessage(new AccountPasswordResetMessage(part.Body));

            if (part.ConnectionLimit)
                SendMessage(new ConnectionLimitMessage(data.ActiveConnectionAccessToken));

            // Out-traffic wins when both flags are set. With neither flag set an overquota update
            // is sent, so every event with both part and data sends one of these three messages.
            if (part.OutTraffic)
                SendMessage(new OutTrafficMessage(data));
            else if (part.OutPeriod)
                SendMessage(new OutPeriodMessage(data));
            else
                SendMessage(new UpdateOverquotaMessage(data));
        }
        catch(Exception e)
        {
            _logger.Error(e);
        }
    }

    private void SendMessage<TMessage>(TMessage message) where TMessage: class
    {
        try
        {
            WeakReferenceMessenger.Default.Send(message);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }
    
    public void Dispose()
    {
        Unsubscribe();
    }
}
