/*
 * Wraps the client's backend HTTP calls. Each public method builds a JSON body or query string,
 * sends it through the injected web service, and turns the reply into a typed model with Answer,
 * which yields null or default when the text is empty or cannot be parsed. Most authenticated
 * calls share one retry rule: if the parsed reply carries the reason "Bearer token invalid",
 * IfBearerTokenInvalid logs in again, stores the new access token in config, and the caller
 * repeats its request once. Login and CreateFreemium go through GetResultsUsingMirrors, which
 * walks the API hosts in a fixed order, moves the shared BackendEndpoint.Current between them and
 * saves the host that answered in config. DNS status checks walk their own mirror list with a
 * three-second limit per request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using NLog;
using WinClient.API.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.ControlTower;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Interfaces;

namespace WinClient.API
{
	public class BackendService : IBackendService
	{
		/// <summary>
		/// Raised only in the IP mirror stage of the mirror walk. A handler returning false ends
		/// the walk with null. With no handler, or a handler returning true, the walk continues.
		/// </summary>
		public event Func<bool> AskUseUnsecuredConnections;
		
		private readonly IBaseWebService _baseWebService;
		private readonly IConfig _config;
		private readonly ICommandLine _commandLine;

		private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
		/// <summary>
		/// Stays true until the first Login finishes. While it is true and the command line asks
		/// for autostart, the mirror walk gives each host a second try after 750 ms.
		/// </summary>
		private bool _firstLaunchAuth = true;
		/// <summary>
		/// Lowercased app language, falling back to "en" when config has none; for example "DE"
		/// becomes "de". An empty setting stays empty, and that is the only case in which
		/// GetLanguageQuery adds no language.
		/// </summary>
		private string CurrentLanguage => _config.AppLanguage?.ToLowerInvariant()?? "en";
		
		public BackendService(IBaseWebService baseWebService, IConfig config, ICommandLine commandLine)
		{
			this._baseWebService = baseWebService;
			_config = config;
			_commandLine = commandLine;
		}
		
		/// <summary>
		/// Login
		/// Return values:
		/// null if failed,
		///	AuthorizationAnswer if everything is fine
		/// </summary>
		public async Task<AuthorizationAnswer> Login(string username, string password)
		{
			// Empty credentials return null without any network call.
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
				return null;

			var requestBody = JsonConvert.SerializeObject(new
			{
				client_id = "YOUR_CLIENT_ID",
				vpn_username = username,
				vpn_password = password,
				language = CurrentLanguage
			});

			_logger.Trace($"Trying to call api: login");
			// The status checker is true only for 401 Unauthorized. Because Login uses the mirror
			// walk, the host that answers is saved as PreviousUsedEndpoint.
			var jsonResponse = await GetResultsUsingMirrors("login", HttpMethod.Post, false, requestBody, httpStatus => httpStatus == HttpStatusCode.Unauthorized).ConfigureAwait(false);
			// Cleared even when the reply is null, so the autostart retry in the mirror walk
			// applies only to the first login attempt.
			_firstLaunchAuth = false;
			return Answer<AuthorizationAnswer>(jsonResponse);
		}

		public async Task<CreateFreemium> CreateFreemium(string email)
		{
			if (string.IsNullOrEmpty(email))
				return null;
			_logger.Trace($"Trying to call api: create_freemium, for email {email}");

			var requestBody = JsonConvert.SerializeObject(new
			{
				client_id = string.Empty,
				email,
				language = CurrentLanguage
			});

			var jsonResponse = await GetResultsUsingMirrors("create_freemium", HttpMethod.Post, false, requestBody, httpStatus =>
			{
				// The checker is true for any 4xx status: 409 passes, while 200 and 500 do not.
				return (int)httpStatus >= 400 && (int)httpStatus < 500;
			}).ConfigureAwait(false);

			return Answer<CreateFreemium>(jsonResponse);
		}

		public async Task<CustomerMessage> GetCustomerData()
		{
			var requestBody = JsonConvert.SerializeObject(new
			{
				client_id = "YOUR_CLIENT_ID",
				vpn_username = _config.Username,
				language = CurrentLanguage
			});

			_logger.Trace("Trying to call api: get_customer_data/");
			// Sent straight to the API with the token flag set, bypassing the mirror walk.
			var result = await _baseWebService.SendRequestToApi("get_customer_data/", HttpMethod.Post, true, requestBody, null, null, "v1").ConfigureAwait(false);
			var answer = Answer<CustomerMessage>(result);

			// If the reply names an invalid bearer token and a fresh login succeeds, the identical
			// request is sent once more. A second failure is returned as it is.
			if (await IfBearerTokenInvalid(answer).ConfigureAwait(false))
			{
				result = await _baseWebService.SendRequestToApi("get_customer_data/", HttpMethod.Post, true, requestBody, null, null, "v1").ConfigureAwait(false);
				answer = Answer<CustomerMessage>(result);
			}

			return answer;
		}

		/// <summary>
		/// Return values:
		/// null if API cannot be called or returned no servers,
		///	list of servers otherwise
		/// </summary>
		/// <returns>The servers.</returns>
		public async Task<List<VpnServer>> Servers()
		{
			_logger.Trace("Trying to call api: servers");
			
			string lang = GetLanguageQuery();
			// Language "en" gives "nodes=all&language=en"; an empty language leaves only
			// "nodes=all".
			var args = $"nodes=all" + (!string.IsNullOrEmpty(lang)? $"&{lang}" : string.Empty);
			
			var result = await _baseWebService.SendRequestToApi("servers", HttpMethod.Get, true, string.Empty, args, null, "v2").ConfigureAwait(false);
			var serversObject = Answer<JsonServers>(result);

			if (await IfBearerTokenInvalid(serversObject).ConfigureAwait(false))
			{
				result = await _baseWebService.SendRequestToApi("servers", HttpMethod.Get, true, string.Empty, args, null, "v2").ConfigureAwait(false);
				serversObject = Answer<JsonServers>(result);
			}

			var vpnServers = serversObject?.Data?.VpnServers;

			// A missing list and an empty list both give null, so callers check a single failure
			// value.
			if (vpnServers == null || vpnServers.Count == 0)
				return null;

			// Takes the scramble word from the first protocol entry that is named openvpn in any
			// letter case, has scrambling enabled and has a non-empty word. If no entry matches,
			// the word is null and every server receives null.
			var scrambleWord = serversObject.Data.Protocols?
				.Where(p => p != null)
				.Where(p => string.Equals(p.Name, "openvpn", StringComparison.OrdinalIgnoreCase) && p.ScrambleEnabled && !string.IsNullOrEmpty(p.ScrambleWord))
				.FirstOrDefault()?.ScrambleWord;
			
			// Each server gets the shared scramble word. Empty localized city or country names
			// fall back to the plain names, so display code can read only the localized fields.
			foreach (var vpnServer in vpnServers)
			{
				vpnServer.ScrambleWord = scrambleWord;
				vpnServer.CityLocalized = string.IsNullOrEmpty(vpnServer.CityLocalized) ? vpnServer.City : vpnServer.CityLocalized;
				vpnServer.CountryLocalized = string.IsNullOrEmpty(vpnServer.CountryLocalized) ? vpnServer.Country : vpnServer.CountryLocalized;
			}

			return vpnServers;
		}
		
		/// <summary>
		/// Get Ip information
		/// </summary>
		public async Task<IpGeo> IpGeo()
		{
			_logger.Trace("Trying to call api: IpGeo");
			var requestBody = JsonConvert.SerializeObject(
				new
				{
					vpn_username = _config.Username,
					language = CurrentLanguage
				}
			);

			var result = await _baseWebService.SendRequestToApi("ipgeo", HttpMethod.Post, true, requestBody, null, null, "v2").ConfigureAwait(false);
			var answer = Answer<IpGeo>(result);

			if (await IfBearerTokenInvalid(answer).ConfigureAwait(false))
			{
				result = await _baseWebService.SendRequestToApi("ipgeo", HttpMethod.Post, true, requestBody, null, null, "v2").ConfigureAwait(false);
				answer = Answer<IpGeo>(result);
			}

			return answer;
		}

		/// <summary>
		/// Return values:
		/// null if failed,
		///	BaseModel if sending was successful
		/// </summary>
		/// <param name="address">Address.</param>
		public async Task<BaseModel> ConnectionSuccessful(string address)
		{
			// A local function, so the retry after a token refresh rebuilds the body and sends the
			// newly stored access token rather than the old one.
			async Task<BaseModel> Start()
			{
				_logger.Trace("Trying to call api: start");
				var request = new
				{
					access_token = _config.AccessToken,
					machine_id = _config.Username
				};

				var requestBody = JsonConvert.SerializeObject(request);

				// Goes to the VPN server at the given address on the start port, not to the API
				// host.
				var jsonResponse = await _baseWebService.SendRequestToServer(
					$"{address}:{Constants.DEFAULT_START_PORT}"
					, "api/1.0/start", HttpMethod.Post, requestBody, false).ConfigureAwait(false);

				return Answer<BaseModel>(jsonResponse);
			}

			var answer = await Start().ConfigureAwait(false);
			if (await IfBearerTokenInvalid(answer).ConfigureAwait(false))
				answer = await Start().ConfigureAwait(false);
			return answer;
		}

		/// <summary>
		/// Wirequard login
		/// </summary>
		public async Task<WireguardLogin> WireguardLogin(string address)
		{
			// Authenticates with the stored username and password rather than a token, so there is
			// no token-refresh retry.
			var request = new
			{
				machine_id = _config.Username,
				password = _config.Password
			};

			var requestBody = JsonConvert.SerializeObject(request);

			var jsonResponse = await _baseWebService.SendRequestToServer(
				$"{address}:{Constants.DEFAULTWIREGUARDPORT}"
				, "api/1.0/login", HttpMethod.Post, requestBody, true)
				.ConfigureAwait(false);

			return Answer<WireguardLogin>(jsonResponse);
		}

		/// <summary>
		/// Wirequard logout
		/// </summary>
		public async Task<WireguardResponse> WireguardLogout(string address, string clientAddress, string publicKey)
		{
			// The server identifies the peer to drop by its client address and public key.
			var request = new
			{
				client_address = clientAddress,
				client_public_key = publicKey
			};

			var requestBody = JsonConvert.SerializeObject(request);

			var jsonResponse = await _baseWebService.SendRequestToServer(
				$"{address}:{Constants.DEFAULTWIREGUARDPORT}"
				, "api/1.0/logout", HttpMethod.Post, requestBody, true)
				.ConfigureAwait(false);

			return Answer<WireguardResponse>(jsonResponse);
		}

		public async Task<CheckExposed> CheckExposed()
		{
			// A plain GET with an empty path and no body, with no token and no retry.
			var jsonResponse =
				await _baseWebService.SendRequestToServer("check.vpn-service.example"
				, string.Empty, HttpMethod.Get, null, false).ConfigureAwait(false);
			return Answer<CheckExposed>(jsonResponse);
		}
		
		/// <summary>
		/// Deserializes reply text into T. Empty text gives default. Any exception is logged and
		/// also gives default, so callers only test for null. Parse, transport and null-reference
		/// errors are logged as warnings, and anything else as an error.
		/// </summary>
		private T Answer<T>(string answer, [CallerMemberName] string method = "")
		{
			try
			{
				if (string.IsNullOrEmpty(answer))
				{
					return default;
				}

				return JsonConvert.DeserializeObject<T>(answer);
			}
			catch (NullReferenceException ex)
			{
				_logger.Warn(ex);
			}
			catch (WebException ex)
			{
				_logger.Warn(ex);
			}
			catch (JsonReaderException ex)
			{
				_logger.Warn(ex);
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}
			return default;
		}
		
		/// <summary>
		/// Returns true only when the Reason equals exactly "Bearer token invalid" and a new Login
		/// returns a non-empty access token, which is written to config first. Null answers, other
		/// reasons, failed logins and exceptions all give false, so each caller retries at most
		/// once.
		/// </summary>
		private async Task<bool> IfBearerTokenInvalid<T>(T answer) where T : BaseModel
		{
			try
			{
				if (answer != null && !string.IsNullOrEmpty(answer.Reason))
				{
					if (answer.Reason == "Bearer token invalid")
					{
						_logger.Warn("Bearer token invalid - refresh");
						// Login runs the mirror walk, so a token refresh can also change the saved
						// API endpoint.
						var response = await Login(_config.Login, _config.Password).ConfigureAwait(false);
						if (response != null && !string.IsNullOrEmpty(response.AccessToken))
						{
							_config.AccessToken = response.AccessToken;
							return true;
						}
						_logger.Warn("Bearer token refresh - failed");
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}
			return false;
		}
		
		
		#region Mirrors
		/// <summary>
		/// Tries hosts in this order and returns the first non-null reply: the endpoint saved in
		/// config, the main API domain, up to two random domain:port mirrors, up to two random
		/// bare-domain mirrors, then up to two random IP mirrors. Each success saves
		/// BackendEndpoint.Current.Server to config. When the IP stage runs to its end, the shared
		/// endpoint is reset to its default before returning, whether or not that stage succeeded.
		/// </summary>
		public async Task<string> GetResultsUsingMirrors(string endpoint, HttpMethod method, bool addToken, string jsonBody = null, Func<HttpStatusCode, bool> httpStatusChecker = null)
		{
			string answer = null;

			// Loads the servers into the shared BackendEndpoint and tries each in turn until one
			// replies or NextServer reports none left. With checkAccess, a server that fails the
			// access probe is skipped; the continue still evaluates the loop condition, so the
			// loop advances. An empty array returns null before the shared state is touched.
			async Task<string> CallUnauthorizedEndpoint(Endpoint[] apiServers, ConnectMode connectMode, bool checkAccess = true)
			{
				if (apiServers.Length == 0)
				{
					return null;
				}

				BackendEndpoint.Current.SetClientApiServers(apiServers, connectMode);
				string repliedWith = null;
				do
				{
					if (checkAccess && !await CheckEndpointAccess(BackendEndpoint.Current.ServerEndpoint, connectMode).ConfigureAwait(false))
						continue;

					repliedWith = await _baseWebService.SendRequestToApi(endpoint, method, addToken, jsonBody, null, httpStatusChecker, "v1").ConfigureAwait(false);

					// Only during the first login of an autostarted client: a null reply gets one
					// more try after 750 ms, and a host that is still silent is logged.
					if (_firstLaunchAuth && _commandLine.Autostart)
					{
						if (repliedWith == null)
						{
							await Task.Delay(750).ConfigureAwait(false);
							repliedWith = await _baseWebService.SendRequestToApi(endpoint, method, addToken, jsonBody, null, httpStatusChecker, "v1").ConfigureAwait(false);
						}

						if (repliedWith == null)
						{
							_logger.Warn($"Server |{BackendEndpoint.Current.Server}| is not available.");
						}
					}
				} while (repliedWith == null && BackendEndpoint.Current.NextServer());

				return repliedWith;
			}

			#region Try previously used endpoint
			var endpointFromConfig = _config.PreviousUsedEndpoint;
			if (!string.IsNullOrEmpty(endpointFromConfig))
			{
				try
				{
					_logger.Trace($"Mirrors: Trying previously used endpoint [{endpointFromConfig}]");
					var previousEndpoint = new Endpoint(endpointFromConfig);
					// A saved endpoint that has a domain is probed in domain mode, otherwise in IP
					// mode.
					var mode = previousEndpoint.HasDomain ? ConnectMode.Domain : ConnectMode.Ip;
					answer = await CallUnauthorizedEndpoint(new[] { previousEndpoint }, mode).ConfigureAwait(false);
					if (answer != null)
					{
						void SaveServerEndpoint() => _config.PreviousUsedEndpoint = BackendEndpoint.Current.Server;
						SaveServerEndpoint();
						return answer;
					}
				}
				catch (Exception e)
				{
					e.Data.Add("PreviousEndpoint", endpointFromConfig);
					_logger.Error(e);
				}
				// Reached on failure or exception, so a dead saved endpoint is forgotten and the
				// next call starts from the main API.
				_config.PreviousUsedEndpoint = null;
			}
			#endregion
			#region Try main api
			try
			{
				_logger.Trace($"Mirrors: Call main API");
				// The main domain is called directly, without the access probe.
				answer = await CallUnauthorizedEndpoint(new[] { new Endpoint("client-api.vpn-service.example") }, ConnectMode.Domain, false).ConfigureAwait(false);
				if (answer != null)
				{
					void SaveServerEndpoint() => _config.PreviousUsedEndpoint = BackendEndpoint.Current.Server;
					SaveServerEndpoint();
					return answer;
				}
			}
			catch (Exception e)
			{
				e.Data.Add("Endpoint", "client-api.vpn-service.example");
				_logger.Error(e);
			}
			#endregion

			// One Random drives all three mirror stages. Ordering by random keys and then taking
			// two picks at most two mirrors per stage; for example, five domain mirrors give two
			// chosen at random.
			var random = new Random();
			#region Try mirror:port
			try
			{
				_logger.Trace($"Mirrors: Call mirrors:port API");
				var mirrorDomainPort = BackendEndpoint.Current.ClientApiMirrors
					.Where(m => m.HasDomain)
					.OrderBy(m => random.Next())
					.Take(2)
					.ToArray();
				answer = await CallUnauthorizedEndpoint(mirrorDomainPort, ConnectMode.Domain).ConfigureAwait(false);
				if (answer != null)
				{
					void SaveServerEndpoint() => _config.PreviousUsedEndpoint = BackendEndpoint.Current.Server;
					SaveServerEndpoint();
					return answer;
				}
			}
			catch (Exception e)
			{
				e.Data.Add("Endpoint", "Mirror over domain:port");
				_logger.Error(e);
			}
			#endregion

			#region Try mirror
			try
			{
				_logger.Trace($"Mirrors: Call mirrors API");
				// Uses the same domain mirrors, each rebuilt from its Domain value alone rather
				// than from the full mirror entry.
				var mirrorDomain = BackendEndpoint.Current.ClientApiMirrors
					.Where(m => m.HasDomain)
					.Select(m => new Endpoint(m.Domain))
					.OrderBy(m => random.Next())
					.Take(2)
					.ToArray();
				answer = await CallUnauthorizedEndpoint(mirrorDomain, ConnectMode.Domain).ConfigureAwait(false);
				if (answer != null)
				{
					void SaveServerEndpoint() => _config.PreviousUsedEndpoint = BackendEndpoint.Current.Server;
					SaveServerEndpoint();
					return answer;
				}
			}
			catch (Exception e)
			{
				e.Data.Add("Endpoint", "Mirror over domain");
				_logger.Error(e);
			}
			#endregion

			#region Try mirror over ip
			try
			{
				_logger.Trace($"Mirrors: Call mirrors_ip API");
				BackendEndpoint.Current.WaitMirrorsIpResolve();

				var mirrorDomainOverIp = BackendEndpoint.Current.ClientApiMirrors
					.Where(m => m.HasIpAddress)
					.OrderBy(m => random.Next())
					.Take(2)
					.Select(m => new Endpoint(m.IpEndpoint))
					.ToArray();

				// At least one IP mirror must pass the access probe before the user is asked. If
				// none passes, null is returned from here directly.
				var hasAccess = false;
				foreach (var ip in mirrorDomainOverIp)
				{
					if (await CheckEndpointAccess(ip, ConnectMode.Ip).ConfigureAwait(false))
					{
						hasAccess = true;
						break;
					}
				}

				if (!hasAccess)
				{
					return null;
				}

				// The null-conditional gives null when there are no subscribers, and null is not
				// false, so the walk goes on.
				if (AskUseUnsecuredConnections?.Invoke() == false)
				{
					return null;
				}

				// Access was already probed above, so each server is called without a second
				// check.
				answer = await CallUnauthorizedEndpoint(mirrorDomainOverIp, ConnectMode.Ip, false).ConfigureAwait(false);
				if (answer != null)
				{
					void SaveServerEndpoint() => _config.PreviousUsedEndpoint = BackendEndpoint.Current.Server;
					SaveServerEndpoint();
				}
			}
			catch (Exception e)
			{
				e.Data.Add("Endpoint", "Mirror over ip:port");
				_logger.Error(e);
			}
			#endregion

			// Reached after the IP stage completes or throws.
			BackendEndpoint.Current.ResetDefault();
			return answer;
		}

		/// <returns>If API returned HTTP 403 then true otherwise false</returns>
		private async Task<bool> CheckEndpointAccess(Endpoint clientApi, ConnectMode mode)
		{
			// Sends an empty POST to the host root over https. Only a 403 Forbidden counts as
			// reachable; any other status, or no status reported at all, leaves the result false.
			var hasAccess = false;

			#region Local Func
			// Overwritten on every status reported, so the last status decides the result.
			bool OnStatusChanged(HttpStatusCode code) => hasAccess = code == HttpStatusCode.Forbidden;
			#endregion

			var endpoint = mode == ConnectMode.Domain ? clientApi.DomainEndpoint : clientApi.IpEndpoint;

			await _baseWebService.SendRequestToServer(new Uri($"https://{endpoint}/"), HttpMethod.Post,
				string.Empty, mode == ConnectMode.Ip, OnStatusChanged).ConfigureAwait(false);
			return hasAccess;
		}
		#endregion

		private string GetLanguageQuery()
		{
			// Null only for an empty language, since CurrentLanguage falls back to "en" when the
			// setting is missing.
			if (string.IsNullOrEmpty(CurrentLanguage)) return null;
			return $"language={CurrentLanguage}";
		}
		
		
		public async Task<IDictionary<string, ThreatCategory>> GetThreatCategories()
		{
			_logger.Trace($"Trying to call api: CTGetThreatCategories");

			var jsonResponse = await _baseWebService.SendRequestToApi(
				"objects/get_groups/", HttpMethod.Get, true
				, null, GetLanguageQuery(), null, "v1")
				.ConfigureAwait(false);
			var answer = Answer<IDictionary<string, ThreatCategory>>(jsonResponse);

			// Only when the typed read gives null is the same text read again as BaseModel to look
			// for the invalid-token reason.
			if (answer == null && await IfBearerTokenInvalid(Answer<BaseModel>(
					jsonResponse)).ConfigureAwait(false))
			{
				jsonResponse = await _baseWebService.SendRequestToApi(
					"objects/get_groups/", HttpMethod.Get, true
					, null, GetLanguageQuery(), null, "v1")
					.ConfigureAwait(false);
				answer = Answer<Dictionary<string, ThreatCategory>>(jsonResponse);
			}

			return answer;
		}

		public async Task<PublicDnsServer[]> GetDnsServers()
		{
			_logger.Trace($"Trying to call api: CTGetDnsServers");

			var jsonResponse = await _baseWebService.SendRequestToApi(
				"objects/public_dns_servers/", HttpMethod.Get, true
				, null, null, null, "v1")
				.ConfigureAwait(false);
			var answer = Answer<IDictionary<string, PublicDnsServer>>(jsonResponse);

			if (answer == null && await IfBearerTokenInvalid(Answer<BaseModel>(
					jsonResponse)).ConfigureAwait(false))
			{
				jsonResponse = await _baseWebService.SendRequestToApi(
					"objects/public_dns_servers/", HttpMethod.Get, true
					, null, null, null, "v1")
					.ConfigureAwait(false);
				answer = Answer<Dictionary<string, PublicDnsServer>>(jsonResponse);
			}

			// Each map key is copied into its server's Address, so an entry with key k yields a
			// server whose Address is k. A failed read gives an empty array, never null.
			return answer != null ? answer.Select(i =>
				{
					i.Value.Address = i.Key;
					return i.Value;
				}).ToArray()
				: Array.Empty<PublicDnsServer>();
		}
		
		/// <summary>
		/// Races the request against a three-second delay. If the request wins, the delay is
		/// cancelled and the request's text is returned. Otherwise an empty string is returned,
		/// which Answer turns into null, and the request itself is not cancelled.
		/// </summary>
		async Task<string> GetRequestFromPrivDns(string address)
		{
			var task = GetRequestFromMirrorWithClientIdEndpoint(address);

			using var timeoutTokenSource = new CancellationTokenSource();
			if (task == await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(3), timeoutTokenSource.Token)).ConfigureAwait(false))
			{
				timeoutTokenSource.Cancel();
				return await task.ConfigureAwait(false);
			}

			return string.Empty;
		}
		async Task<string> GetRequestFromMirrorWithClientIdEndpoint(string uri)
		{
			try
			{
				if (Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out var uriResult))
				{
					var guid = Guid.NewGuid().ToString("N");
					uriResult = new Uri($"https://{guid}.{uri}");
					return await _baseWebService.SendRequestToServer(uriResult, HttpMethod.Get, null, false, null).ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}
			return string.Empty;
		}

		public async Task<DnsStatus> GetDnsSettings()
		{
			_logger.Trace($"Trying to call api: CTGetDnsSettings");

			try
			{
				// The mirror that last answered is tried first; if it fails, it is cleared and the
				// constant list is walked in order. The first mirror that gives a parsable status
				// is saved, and any exception clears the saved mirror and returns null.
				var endpointFromConfig = _config.PreviousUsedCheckEndpoint;
				if (!string.IsNullOrEmpty(endpointFromConfig))
				{
					var jsonResponseOne = await GetRequestFromPrivDns(endpointFromConfig).ConfigureAwait(false);
					var answerOne = Answer<DnsStatus>(jsonResponseOne);
					if (answerOne != null)
					{
						return answerOne;
					}
					_config.PreviousUsedCheckEndpoint = string.Empty;
				}

				foreach (var mirrorUri in Constants.CONTROLTOWERMIRRORS)
				{
					var jsonResponse = await GetRequestFromPrivDns(mirrorUri).ConfigureAwait(false);
					var answer = Answer<DnsStatus>(jsonResponse);
					if (answer != null)
					{
						_config.PreviousUsedCheckEndpoint = mirrorUri;
						return answer;
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error(e);
				_config.PreviousUsedCheckEndpoint = string.Empty;
			}

			return null;
		}

		public async Task<CheckedThreatCategories> GetCheckedThreatCategories()
		{
			_logger.Trace($"Trying to call api: CTGetCheckedThreatCategories");
			
			var lang = GetLanguageQuery();
			var args = $"vpn_username={_config.Username}" + (string.IsNullOrEmpty(lang)? string.Empty : $"&{lang}");

			var jsonResponse = await _baseWebService.SendRequestToApi(
				"objects/get_groups/", HttpMethod.Get, true
				, null, args, null, "v1")
				.ConfigureAwait(false);

			// An empty reply gives an empty object, and the final line does the same for a null
			// answer, so this method never returns null.
			if (string.IsNullOrEmpty(jsonResponse))
			{
				return new CheckedThreatCategories();
			}

			var answer = Answer<CheckedThreatCategories>(jsonResponse);

			// Unlike the dictionary calls above, the token check runs on every non-empty reply,
			// not only when the typed read fails.
			if (await IfBearerTokenInvalid(Answer<BaseModel>(jsonResponse)).ConfigureAwait(false))
			{
				jsonResponse = await _baseWebService.SendRequestToApi(
					"objects/get_groups/", HttpMethod.Get, true
					, null, args, null, "v1")
					.ConfigureAwait(false);

				answer = Answer<CheckedThreatCategories>(jsonResponse);
			}

			return answer ?? new CheckedThreatCategories();
		}

		public async Task<BlockStatistic[]> GetBlockStatistics()
		{
			_logger.Trace($"Trying to call api: CTGetBlockStatistics");

			var jsonResponse = await _baseWebService.SendRequestToApi(
					"objects/block_stats/", HttpMethod.Get,
					true, null, GetLanguageQuery(), null, "v1")
				.ConfigureAwait(false);

			// An empty reply gives an empty array; this method never returns null.
			if (string.IsNullOrEmpty(jsonResponse)) return Array.Empty<BlockStatistic>();

			var answer = Answer<BlockStatsMessage>(jsonResponse);
			if (await IfBearerTokenInvalid(answer).ConfigureAwait(false))
			{
				jsonResponse = await _baseWebService.SendRequestToApi(
					"objects/block_stats/", HttpMethod.Get,
					true, null, GetLanguageQuery(), null, "v1")
					.ConfigureAwait(false);
				answer = Answer<BlockStatsMessage>(jsonResponse);
			}

			return answer?.BlockStatistics ?? Array.Empty<BlockStatistic>();
		}

		public async Task<bool> UpdateCustomerExternalAddress(string deviceId, string address)
		{
			_logger.Trace("Trying to call api: CTUpdateCustomerExternalAddress");

			// An empty address is rejected before any request and reported as failure.
			if (string.IsNullOrEmpty(address))
			{
				_logger.Warn("External address is empty");
				return false;
			}

			var requestJson = JsonConvert.SerializeObject(new
			{
				vpn_username = _config.Username,
				external_address = address,
				device_id = deviceId,
				operating_system = "Windows NT 4.0",
			});

			return await UpdateCustomer(HttpMethod.Post, requestJson).ConfigureAwait(false);
		}

		public async Task<bool> UpdateCustomerGroups(bool adds, params string[] groupIds)
		{
			// A null params array is treated as empty, so the join and the log line never see
			// null. For example, ("a","b") logs "a,b".
			groupIds ??= Array.Empty<string>();
			var groupIdsString = String.Join(",", groupIds);
			_logger.Trace($"Trying to call api: CTUpdateCustomerGroups " + (adds ? $"Adds: " : $"Deletes: ") + groupIdsString);

			// An empty list returns false without sending a request.
			if (!groupIds.Any())
			{
				return false;
			}

			var requestJson = JsonConvert.SerializeObject(new
			{
				vpn_username = _config.Username,
				threat_groups = groupIds,
			});
			// adds selects POST to add the groups and DELETE to remove them, both on the same
			// endpoint.
			return await UpdateCustomer(adds ? HttpMethod.Post : HttpMethod.Delete, requestJson).ConfigureAwait(false);
		}

		private async Task<bool> UpdateCustomer(HttpMethod method, string requestJson)
		{
			// Starts as OK and holds the last status the checker was shown, so after a retry the
			// retry's status is the one that counts.
			var responseCode = HttpStatusCode.OK;
			bool StatusChecker(HttpStatusCode status) => (responseCode = status) == HttpStatusCode.OK;

			var jsonResponse = await _baseWebService.SendRequestToApi(
					"objects/update_customer/", method,
					true, requestJson, null, StatusChecker, "v1")
				.ConfigureAwait(false);

			// Replies that are empty or the literal null skip both the token check and the
			// error-code check below.
			if (!IsNullOrEmpty(jsonResponse) && await IfBearerTokenInvalid(Answer<BaseModel>(jsonResponse)).ConfigureAwait(false))
			{
				jsonResponse = await _baseWebService.SendRequestToApi(
						"objects/update_customer/", method,
						true, requestJson, null, StatusChecker, "v1")
					.ConfigureAwait(false);
			}

			if (!IsNullOrEmpty(jsonResponse))
			{
				var answer = Answer<BaseModel>(jsonResponse);
				// A reply with any non-empty Code is treated as an error, whatever the HTTP status
				// was.
				if (answer != null && !string.IsNullOrEmpty(answer.Code))
				{
					_logger.Warn($"CTUpdate failed: {answer.Reason}. {answer.Error}");
					return false;
				}
			}
			// Success needs a non-null reply and a last status of 200 or 204. For example, a 204
			// with an empty body returns true, and a null reply returns false even though
			// responseCode may still hold its initial OK.
			return jsonResponse != null && responseCode is HttpStatusCode.OK or HttpStatusCode.NoContent;
		}

		/// <summary>
		/// Also treats the JSON literal null in any letter case as empty; for example "NULL"
		/// counts, so such a body is never parsed.
		/// </summary>
		internal static bool IsNullOrEmpty(string json)
			=> string.IsNullOrEmpty(json) || String.Equals(json, "null", StringComparison.OrdinalIgnoreCase);
	}
}
