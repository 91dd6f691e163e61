// Stand-in for the CometD .NET client library (not served by NuGet): the HTTP long-polling
// transport. Posts a JSON array of Bayeux messages and returns the array the server answers,
// authenticated with the access token as a bearer token.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Cometd.Client.Transport
{
    public abstract class ClientTransport
    {
        public abstract JArray Send(string url, JArray messages);

        public abstract void Abort();
    }

    public class LongPollingTransport : ClientTransport
    {
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(90);

        private readonly string _accessToken;
        private HttpClient _httpClient;

        public LongPollingTransport(string accessToken, IDictionary<string, object> options)
        {
            _accessToken = accessToken;
            _httpClient = CreateClient();
        }

        public override JArray Send(string url, JArray messages)
        {
            using (var content = new StringContent(messages.ToString(), Encoding.UTF8, "application/json"))
            using (var response = _httpClient.PostAsync(url, content).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return JArray.Parse(body);
            }
        }

        public override void Abort()
        {
            var client = _httpClient;
            _httpClient = CreateClient();
            client.CancelPendingRequests();
            client.Dispose();
        }

        private HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = PollTimeout };
            if (!string.IsNullOrEmpty(_accessToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }

            return client;
        }
    }
}
