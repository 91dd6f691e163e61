using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace WinClient.API.Interfaces
{
    public interface IBaseWebService
    {
        /// <summary>
        /// Sends the request to API.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="method">Content type</param>
        /// <param name="addToken">Access token.</param>
        /// <param name="jsonBody">Request Body.</param>
        /// <param name="queries">Query String.</param>
        /// <param name="httpStatusChecker">Additional http status checker</param>
        /// <param name="apiVersion">Version of api, used in url path</param>
        Task<string> SendRequestToApi(string endpoint,
                                                HttpMethod method,
                                                bool addToken,
                                                string jsonBody = default,
                                                string queries = default,
                                                Func<HttpStatusCode, bool> httpStatusChecker = default,
                                                string apiVersion = "v1");

        Task<string> SendRequestToServer(string address,
                                         string endpoint,
                                         HttpMethod method, 
                                         string jsonBody = default, 
                                         bool ignoreCertificateValidation = default);

        Task<string> SendRequestToServer(Uri uri, 
                                         HttpMethod method, 
                                         string jsonBody = default, 
                                         bool ignoreCertificateValidation = default, 
                                         Func<HttpStatusCode, bool> httpStatusChecker = default);
    }
}
