using System.Collections.Generic;
using WinClient.Serenity;

namespace WinClient.Models.Caches
{
    /// <summary>
    /// Push messages received in this run, for the notification centre.
    /// </summary>
    public class MessagesCache : Cache<MessagesProxy>
    {
    }

    public class MessagesProxy
    {
        public List<EventPart> Messages { get; } = new List<EventPart>();
    }
}
