// Stand-in for the CometD .NET client library (not served by NuGet): the Bayeux message and
// channel types the app uses.
using Newtonsoft.Json.Linq;

namespace Cometd.Bayeux
{
    public interface IMessage
    {
        string Channel { get; }
    }
}

namespace Cometd.Common
{
    using Cometd.Bayeux;

    /// <summary>
    /// One Bayeux message as received; ToString gives the JSON of the whole message.
    /// </summary>
    public class Message : IMessage
    {
        private readonly JObject _json;

        public Message(JObject json)
        {
            _json = json;
        }

        public string Channel => (string)_json["channel"];

        internal JObject Json => _json;

        public override string ToString()
        {
            return _json.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}

namespace Cometd.Bayeux.Client
{
    public interface IMessageListener
    {
        void OnMessage(IClientSessionChannel channel, IMessage message);
    }

    public interface IClientSessionChannel
    {
        void Subscribe(IMessageListener listener);
    }
}
