/*
 * HTTPS string requests over WebClient. SendRequestToApi targets the current backend server under
 * a versioned path, with optional bearer token and query pairs. SendRequestToServer targets an
 * arbitrary host or URI. Both methods take their client from
 * BackendEndpoint.Current.CreateWebClient and return the response body as a string. Errors are
 * logged and turned into null. The one exception is a WebException whose status passes the
 * optional checker; then the error response body is returned. DecompressWebClient tunes each
 * underlying HttpWebRequest.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.Common.Interfaces;

namespace WinClient.API
{
    public class BaseWebService : IBaseWebService
    {
        private readonly IConfig _config;
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public BaseWebService(IConfig config)
        {
            _config = config;
            // ServicePointManager is process-wide, so this raises the default per-host connection
            // limit to 20 for every request in the process, not only those made here.
            ServicePointManager.DefaultConnectionLimit = 20;
        }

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
        /// <returns>Method is succeeded or not.</returns>
        public async Task<string> SendRequestToApi(
            string endpoint,
            HttpMethod method,
            bool addToken,
            string jsonBody = "",
            string queries = default,
            Func<HttpStatusCode, bool> httpStatusChecker = default,
            string apiVersion = "v1")
        {
            try
            {
                using var wc = BackendEndpoint.Current.CreateWebClient(false);
                var uri = new Uri($"https://{BackendEndpoint.Current.Server}/{apiVersion}/{endpoint}");

                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Headers[HttpRequestHeader.UserAgent] = AboutApp.UserAgent;
                if (addToken)
                {
                    // The token is read from config on every call, so a token updated between
                    // calls is picked up without rebuilding this service.
                    wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + _config.AccessToken;
                }

                if (!string.IsNullOrEmpty(queries))
                {
                    try
                    {
                        // WebClient appends QueryString to the URI. For "a=1&b=2", a=1 and b=2 are
                        // added. In "a=b=c", anything after the second '=' is dropped, so the
                        // value is b. A piece without '=' throws at index 1; the throw is logged,
                        // the pieces after it are not added, and the request still goes out.
                        var qs = queries.Split('&');
                        foreach (var q in qs)
                        {
                            var key = q.Split('=')[0];
                            var value = q.Split('=')[1];
                            wc.QueryString.Add(key, value);
                        }
                    }
                    catch (Exception expt)
                    {
                        _logger.Error(expt);
                    }
                }

                // Only Post, Get and Delete are sent; any other method falls through to the final
                // return and yields null. Delete goes through UploadStringTaskAsync so that a body
                // can be sent with the given verb.
                if (method == HttpMethod.Post)
                {
                    return await wc.UploadStringTaskAsync(uri, method.ToString(), jsonBody)
                        .ConfigureAwait(false);
                }

                if (method == HttpMethod.Get)
                {
                    return await wc.DownloadStringTaskAsync(uri).ConfigureAwait(false);
                }

                if (method == HttpMethod.Delete)
                {
                    return await wc.UploadStringTaskAsync(uri, method.ToString(), jsonBody)
                        .ConfigureAwait(false);
                }
            }
            catch (WebException webException)
            {
                _logger.Warn(webException.Message);
                using var response = webException.Response;
                // A WebException without a response, such as a connection or timeout failure,
                // yields null right away.
                if (response == null) return null;
                _logger.Warn($@"Call to {endpoint} WebException: {((HttpWebResponse)response).StatusCode:d} {((HttpWebResponse)response).StatusCode.ToString()}");

                // Error bodies come back only when the caller supplies a checker that accepts this
                // status. Otherwise control falls to return default, so the caller cannot tell an
                // HTTP error from a network failure.
                if (httpStatusChecker != null && httpStatusChecker.Invoke(((HttpWebResponse)response).StatusCode))
                {
                    using var dataStream = response.GetResponseStream();
                    if (dataStream == null) return null;

                    using var reader = new StreamReader(dataStream);
                    return reader.ReadToEnd();
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                _logger.Warn(httpRequestException.Message);
            }
            catch (AggregateException ex)
            {
                _logger.Warn(ex, $"AggregateException, Error for endpoint: {endpoint}, method: {method}");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"Exception, Error for endpoint: {endpoint}, method: {method}");
            }

            // Reached after any caught exception that returned nothing, and after an unsupported
            // method; default for string is null.
            return default;
        }

        public Task<string> SendRequestToServer(string address, string endpoint, HttpMethod method, string jsonBody = "",
            bool ignoreCertificateValidation = false)
        {
            var uri = new Uri("https://" + address + "/" + endpoint);
            return SendRequestToServer(uri, method, jsonBody, ignoreCertificateValidation);
        }

        public async Task<string> SendRequestToServer(Uri uri, HttpMethod method, string jsonBody = "",
            bool ignoreCertificateValidation = false, Func<HttpStatusCode, bool> httpStatusChecker = default)
        {
            try
            {
                if (uri == null)
                {
                    return null;
                }

                using var webClient = BackendEndpoint.Current.CreateWebClient(ignoreCertificateValidation);
                webClient.Encoding = Encoding.UTF8;
                // The header collection is replaced rather than updated, so only these five
                // headers are set. Accept-Encoding asks for compression, which the request's
                // AutomaticDecompression undoes for gzip and deflate.
                webClient.Headers = new WebHeaderCollection
                {
                    [HttpRequestHeader.ContentType] = "application/json",
                    [HttpRequestHeader.UserAgent] = AboutApp.UserAgent,
                    [HttpRequestHeader.Host] = uri.Host ?? "",
                    [HttpRequestHeader.AcceptEncoding] = "gzip, deflate, bz",
                    [HttpRequestHeader.Accept] = "*/*"
                };

                // Only Post and Get are handled here; any other method returns null.
                if (method == HttpMethod.Post)
                {
                    return await webClient.UploadStringTaskAsync(uri, method.ToString(), jsonBody).ConfigureAwait(false);
                }

                if (method == HttpMethod.Get)
                {
                    return await webClient.DownloadStringTaskAsync(uri).ConfigureAwait(false);
                }
            }
            catch (WebException webException)
            {
                _logger.Warn($"Server error [{uri}] [{webException.Status}]: {webException.GetBaseException().Message}");

                using var response = webException.Response;
                if (response == null) return null;

                if (httpStatusChecker != null && httpStatusChecker.Invoke(((HttpWebResponse)response).StatusCode))
                {
                    using var dataStream = response.GetResponseStream();
                    if (dataStream == null) return null;

                    using var reader = new StreamReader(dataStream);
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"Server error [{uri}]: {e.GetBaseException().Message}");
            }

            return default;
        }
    }

    /// <summary>
    /// Adjusts every request that WebClient creates; this client does not manage its own lifetime
    /// or pooling.
    /// </summary>
    [DesignerCategory("Code")]
    public class DecompressWebClient : WebClient
    {
        private readonly bool _ignoreCertificateValidation;

        internal DecompressWebClient(bool ignoreCertificateValidation = false)
        {
            _ignoreCertificateValidation = ignoreCertificateValidation;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            // SecurityProtocol is process-wide, so this forces TLS 1.2 for all later requests in
            // the process each time a request is built here.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // A non-HTTP request cannot take the settings below; null is returned instead, and
            // WebClient then fails that call.
            if (base.GetWebRequest(address) is not HttpWebRequest request) return null;

            // Without a 100-continue wait, POST bodies go out at once. Nagle is off so that small
            // packets are not held back. KeepAlive false opens a new connection for each request.
            request.ServicePoint.Expect100Continue = false;
            request.ServicePoint.UseNagleAlgorithm = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.KeepAlive = false;
            if (_ignoreCertificateValidation)
            {
                request.ServerCertificateValidationCallback += (_, _, _, _) => true;
            }

            request.Timeout = 3000;

            return request;
        }
    }
}
