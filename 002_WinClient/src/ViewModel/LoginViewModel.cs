/*
 * Backs the sign-in screen: it holds the entered login, password, error text and busy flag, and
 * turns a login attempt into calls on the kill switch, VPN and backend services, storing the
 * returned token and identity in the shared config. On construction it clears any stored access
 * token and, when a saved login or username plus password exist, starts a login at once. Logout
 * arrives as a messenger message and wipes authorization data; success and account creation leave
 * as messenger messages. Every attempt, including ones rejected by input checks, ends with a
 * tracking event and, on failure, with the main window shown again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Interfaces;
using WinClient.Helpers;
using WinClient.Messages;
using WinClient.Resources;
using WinClient.Services.KillSwitch;
using WinClient.Services.Snowplow;
using WinClient.Services.TrayApp;
using WinClient.Services.VPN;

namespace WinClient.ViewModel;

public class LoginViewModel : ObservableObject
{
    private readonly IBackendService _backendService;
    private readonly IConfig _config;
    private readonly IServiceVPN _serviceVpn;
    private readonly IServiceKillSwitch _serviceKillSwitch;
    private readonly ISnowplowService _snowplowService;
    private readonly IWindowHelper _windowHelper;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    private string _login = string.Empty;
    private string _password = string.Empty;
    private string _error = string.Empty;
    private bool _isLoading;

    public LoginViewModel(IBackendService backendService, IConfig config, IServiceVPN serviceVpn,
        IServiceKillSwitch serviceKillSwitch, ISnowplowService snowplowService, IWindowHelper windowHelper)
    {
        _backendService = backendService;
        _config = config;
        _serviceVpn = serviceVpn;
        _serviceKillSwitch = serviceKillSwitch;
        _snowplowService = snowplowService;
        _windowHelper = windowHelper;
        try
        {
            // The backend raises this event to ask whether insecure connections may be used; the
            // handler answers from config or by asking the user.
            _backendService.AskUseUnsecuredConnections += OnAskUseUnsecuredConnections;
            // Registered with the weak messenger, so the registration does not keep this view
            // model alive; a LogoutMessage clears credentials and keeps the login text only when
            // KeepLogin is set.
            WeakReferenceMessenger.Default.Register<LogoutMessage>(this, (_, m) => LogoutExecute(m.KeepLogin));
            
            // Dropped at start-up so that only a token from a login in this session is stored.
            _config.AccessToken = string.Empty;
            if (!string.IsNullOrEmpty(_config.Login) || !string.IsNullOrEmpty(_config.Username))
            {
                if (!string.IsNullOrEmpty(_config.Password))
                {
                    // Prefers the saved Login over Username; for example, an empty Login with a
                    // set Username fills the field with Username.
                    Login = !string.IsNullOrEmpty(_config.Login) ? _config.Login : _config.Username;
                    Password = _config.Password;
                    // The command wraps an async lambda, so Execute returns at the first await and
                    // the constructor does not wait for the login to finish; the argument passed
                    // here is not used by the command.
                    LoginCommand.Execute(_config.Password);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            throw;
        }
    }

    /// <summary>
    /// A stored true returns without a prompt; a Yes answer is written to config so later calls
    /// skip the dialog, while No stores false and the user is asked again next time.
    /// </summary>
    private bool OnAskUseUnsecuredConnections()
    {
        if (_config.UseUnsecuredConnection)
        {
            return true;
        }

        return _config.UseUnsecuredConnection =
            _windowHelper.Message(Localization.ConnectionFailedLoginBlockedByNetworkOrRegionalRestrictions, string.Empty,
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading == value)
            {
                return;
            }

            _isLoading = value;
            OnPropertyChanged();
        }
    }

    public string Login
    {
        get => _login;
        set
        {
            if (_login == null || _login == value)
            {
                return;
            }

            _login = value;
            OnPropertyChanged();
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (_password == null || _password == value)
            {
                return;
            }

            _password = value;
            OnPropertyChanged();
        }
    }

    public string Error
    {
        get => _error;
        set
        {
            if (_error == null || _error == value)
            {
                return;
            }

            _error = value;
            OnPropertyChanged();
            // IsError is computed from Error, so bindings on it must be notified separately.
            OnPropertyChanged(nameof(IsError));
        }
    }

    public bool IsError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// Each of these getters builds a new command instance on every read.
    /// </summary>
    public ICommand ForgotPasswordCommand => new RelayCommand(ForgotPasswordExecute);
    public ICommand CreateAccountCommand => new RelayCommand(CreateAccountExecute);
    public ICommand LoginCommand => new RelayCommand(async () =>
    {
        await LoginExecute().ConfigureAwait(false);
    });

    /// <summary>
    /// Two input checks run: the first on the raw text and the second after trimming, so a login of
    /// only spaces passes the first and is caught by the second. Early returns still run the
    /// finally block.
    /// </summary>
    public async Task LoginExecute()
    {
        IsLoading = true;
        try
        {
            Error = string.Empty;

            if (string.IsNullOrEmpty(Login) || string.IsNullOrEmpty(Password))
            {
                _logger.Warn(Localization.UsernameOrPasswordEmpty);
                Error = Localization.UsernameOrPasswordEmpty;
                return;
            }

            var login = Login.Trim();
            var password = Password.Trim();
            
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(login))
            {
                _logger.Warn(Localization.UsernameOrPasswordEmpty);
                Error = Localization.UsernameOrPasswordEmpty;
                return;
            }

            // Runs before the backend call, so the login request goes out with the kill switch
            // stopped and no VPN tunnel up.
            await _serviceKillSwitch.Stop().ConfigureAwait(false);
            await _serviceVpn.ForceDisconnect().ConfigureAwait(false);
            var answer = await _backendService.Login(login, password).ConfigureAwait(false);
            // A reply carrying both Code and Reason is a rejection whose Reason is shown as it is;
            // this is checked before the success case.
            if (answer != null && 
                !string.IsNullOrEmpty(answer.Code) && 
                !string.IsNullOrEmpty(answer.Reason))
            {
                Error = answer.Reason;
                _logger.Warn($"Login ConnectExecute error: {Error}");

                return;
            }

            if (answer != null &&
                !string.IsNullOrEmpty(answer.AccessToken) &&
                !string.IsNullOrEmpty(answer.Username))
            {
                // Clearing happens before the new values are written, since clearing afterwards
                // would erase the token just received; this drops the saved data of a different
                // account.
                if (_config.Username != answer.Username)
                {
                    _config.ClearAuthorizationData();
                }

                _config.AccessToken = answer.AccessToken;
                _config.Login = login;
                _config.Username = answer.Username;
                // The trimmed password is saved, and the constructor uses it for automatic login
                // on the next start.
                _config.Password = password;
                Error = string.Empty;
                WeakReferenceMessenger.Default.Send<LoginSuccessMessage>();

                return;
            }

            // Reached when the reply is null or lacks a token or username.
            Error = Localization.ConnectionFailedPleaseTryAgainLater;
            _logger.Warn($"Login ConnectExecute error: {Error}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            // Exceptions from any of the service calls produce a different message from the
            // unusable-reply case above.
            Error = Localization.UnableConnectAtThisMomentPleaseTryAgainLater;
        }
        finally
        {
            IsLoading = false;
            var type = "failure";

            // Success is judged only by Error being empty, so each return path above decides the
            // tracked outcome through the Error text it leaves.
            if (string.IsNullOrEmpty(Error))
            {
                type = "success";
            }
            else
            {
                // On failure the window is restored from its minimized state so the user sees the
                // error.
                _windowHelper.DisableMinimized();
                _windowHelper.ShowCurrentMainWindow();
            }

            _snowplowService.TrackAccount("LoginTrackEvent", type, string.Empty);
        }
    }

    private void LogoutExecute(bool keepLogin)
    {
        // Error is reset along with the authorization data so that a previous failure message does
        // not remain on the screen.
        _config.ClearAuthorizationData();
        Error = string.Empty;

        if (!keepLogin)
        {
            Login = string.Empty;
        }

        Password = string.Empty;
    }

    private void ForgotPasswordExecute()
    {
        ProcessUtils.StartBrowser("https://app.vpn-provider.example/forgot-password");
    }

    private void CreateAccountExecute()
    {
        // Clears any login error before CreateAccountMessage is sent.
        Error = string.Empty;
        WeakReferenceMessenger.Default.Send<CreateAccountMessage>();
    }
}
