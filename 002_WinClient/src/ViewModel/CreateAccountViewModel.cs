/*
 * Drives the sign-up screen: it validates the typed email, asks the backend service to create a
 * free account, and shows the outcome through the Error, IsError and ErrorBackground bindings. A
 * successful request sets IsEmailSent and starts a one-second DispatcherTimer that counts
 * _secondsLeft down from 30. While that timer runs, create and resend attempts only show a wait
 * message. Change-email stops the timer and returns to the form, while login hands off through a
 * messenger. Each free-account attempt reports success or failure to the Snowplow service, judged
 * by whether Error ends up empty.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using Newtonsoft.Json;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Helpers;
using WinClient.Messages;
using WinClient.Resources;
using WinClient.Services.ClientColors;
using WinClient.Services.Snowplow;
namespace WinClient.ViewModel
{
  public class CreateAccountViewModel : ObservableObject
  {
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    private bool _isLoading;
    private string _email = string.Empty;
    private string _error = string.Empty;
    private SolidColorBrush _errorBackground;
    private bool _isEmailSent;
    private readonly IBackendService _backendService;
    private readonly ISnowplowService _snowplowService;
    /// <summary>
    /// Brushes are looked up by resource key in the application's resources and assigned to
    /// ErrorBackground.
    /// </summary>
    private readonly IClientColors _clientColors = new ClientColors(Application.Current?.Resources, ApplicationDataManager.Instance.GetCurrentClassLogger());
    /// <summary>
    /// Its IsEnabled flag is the cooldown test that create and resend check before allowing a new
    /// request.
    /// </summary>
    private readonly DispatcherTimer _emailSentLess30secondsTimer = new DispatcherTimer();
    /// <summary>
    /// Holds the remaining cooldown seconds: it is set to 30 on success, decremented once per tick
    /// and shown in the wait message.
    /// </summary>
    private int _secondsLeft;

    public bool IsLoading
    {
      get => this._isLoading;
      set
      {
        if (this._isLoading == value)
          return;
        this._isLoading = value;
        this.OnPropertyChanged(nameof (IsLoading));
      }
    }

    public string Email
    {
      get => this._email;
      set
      {
        if (this._email == value)
          return;
        this._email = value;
        this.OnPropertyChanged(nameof (Email));
      }
    }

    public string Error
    {
      get => this._error;
      set
      {
        if (this._error == value)
          return;
        this._error = value;
        this.OnPropertyChanged(nameof (Error));
        // IsError has no setter of its own, so it is notified here to keep its binding in step
        // with Error.
        this.OnPropertyChanged("IsError");
        this.OnPropertyChanged("ErrorBackground");
      }
    }

    public SolidColorBrush ErrorBackground
    {
      get => this._errorBackground;
      set
      {
        if (this._errorBackground == value)
          return;
        this._errorBackground = value;
        this.OnPropertyChanged("ErrorBackground");
      }
    }

    public bool IsError => !string.IsNullOrEmpty(this.Error);

    public bool IsEmailSent
    {
      get => this._isEmailSent;
      set
      {
        if (this._isEmailSent == value)
          return;
        this._isEmailSent = value;
        this.OnPropertyChanged("IsEmailSent");
      }
    }

    public CreateAccountViewModel(IBackendService backendService, ISnowplowService snowplowService)
    {
      this._backendService = backendService;
      this._snowplowService = snowplowService;
      this._emailSentLess30secondsTimer.Tick += this.EmailSentLess30secondsTimer_Tick;
      // With a one-second interval, each tick counts as one second of the cooldown.
      this._emailSentLess30secondsTimer.Interval = new TimeSpan(0, 0, 1);
    }

    /// <summary>
    /// Each read builds a new RelayCommand around the same handler, and none of the commands has a
    /// CanExecute check.
    /// </summary>
    public ICommand CreateFreeAccountCommand => new RelayCommand(this.CreateFreeAccountExecute);

    public ICommand CreatePremiumAccountCommand => new RelayCommand(this.CreatePremiumAccountExecute);

    public ICommand ChangeEmailCommand => new RelayCommand(this.ChangeEmailExecute);

    public ICommand ResendEmailCommand => new RelayCommand(this.ResendEmailExecute);

    public ICommand LoginCommand => new RelayCommand(this.LoginExecute);

    public static ICommand TermsOfServiceCommand => new RelayCommand(() => ProcessUtils.StartBrowser("https://company.example/terms-of-service/"));

    public static ICommand PrivacyPolicyCommand => new RelayCommand(() => ProcessUtils.StartBrowser("https://company.example/privacy-policy/"));

    private async void CreateFreeAccountExecute()
    {
      // IsLoading stays true through the whole attempt, including the awaited backend call, and
      // the finally block clears it.
      this.IsLoading = true;
      try
      {
        // The error color is set first so that every failure branch shows with it; only the
        // cooldown branch swaps in the info color.
        this.ErrorBackground = this._clientColors.GetByName("ErrorMessage.Background");
        if (string.IsNullOrEmpty(this.Email))
        {
          this._logger.Warn(Localization.EmailIncorrect);
          this.Error = Localization.EmailIncorrect;
        }
        else
        {
          string email = this.Email.Trim();
          if (!this.IsValidEmail(email))
          {
            this._logger.Warn(Localization.EmailIncorrect);
            this.Error = Localization.EmailIncorrect;
          }
          else if (this._emailSentLess30secondsTimer.IsEnabled)
          {
            this._logger.Warn("Email resend available in 30 seconds");
            // The format receives 30 and the current remaining seconds as its two arguments.
            this.Error = string.Format(Localization.EmailResendAvailable30seconds, 30, this._secondsLeft);
            this.ErrorBackground = this._clientColors.GetByName("NotificationPanel.Info.Background");
          }
          else
          {
            // The code after the await resumes on the UI thread, where the timer ticks.
            CreateFreemium createFreemium = await this._backendService.CreateFreemium(email);
            // A null result is treated as the service being unavailable, which is distinct from a
            // reply that reports failure.
            if (createFreemium == null)
            {
              this.Error = Localization.UnfortunatelyFreemiumSignupServiceNotAvailable;
            }
            else
            {
              if (createFreemium.Success)
              {
                this.Error = string.Empty;
                this.IsEmailSent = true;
                // _secondsLeft is reset before Start, so the first tick shows 29.
                this._secondsLeft = 30;
                this._emailSentLess30secondsTimer.Start();
              }
              else if (!string.IsNullOrEmpty(createFreemium.Error))
              {
                this._logger.Warn(createFreemium.Error);
                // A failed reply that carries its own message shows that message, and one without
                // a message falls back to the generic registration error.
                this.Error = createFreemium.Error;
              }
              else
                this.Error = Localization.UnfortunatelyWeCannotRegisterThisEmail;
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Any exception, including one from the backend call, ends in the generic registration
        // error instead of escaping this async void handler.
        this._logger.Error(ex);
        this.Error = Localization.UnfortunatelyWeCannotRegisterThisEmail;
      }
      finally
      {
        this.IsLoading = false;
        // The outcome is judged only by whether Error is empty, so empty-email, invalid-email and
        // cooldown refusals are all tracked as failure.
        string eventResult = string.IsNullOrEmpty(this.Error) ? "success" : "failure";
        this._snowplowService.TrackAccount("CreateFreemiumTrackEvent", eventResult, "");
      }
    }

    private void CreatePremiumAccountExecute()
    {
      string uri = "https://signup.company.example/cart?utm_campaign=signup&utm_content=premium&utm_medium=app&utm_source=button";
      if (this.IsValidEmail(this.Email))
        uri = $"{uri}&email={Uri.EscapeDataString(this.Email)}";
      this._snowplowService.TrackApplication("CTAButtonClick", string.Empty, JsonConvert.SerializeObject(new { source = "createAccount" }));
      ProcessUtils.StartBrowser(uri);
    }

    private void EmailSentLess30secondsTimer_Tick(object sender, EventArgs e)
    {
      // Trace: from a start of 30, the first tick leaves 29 and the thirtieth leaves 0, which
      // stops the timer and clears the message.
      --this._secondsLeft;
      if (this._secondsLeft <= 0)
      {
        // The timer is stopped through the sender, and this handler is attached only to the
        // cooldown timer.
        if (sender is DispatcherTimer dispatcherTimer)
        {
          dispatcherTimer.Stop();
          this.Error = string.Empty;
          return;
        }
      }
      // Before the end, whatever message Error holds is replaced with the countdown text, while an
      // empty Error stays empty.
      if (string.IsNullOrEmpty(this.Error))
        return;
      this.Error = string.Format(Localization.EmailResendAvailable30seconds, 30, this._secondsLeft);
      this.ErrorBackground = this._clientColors.GetByName("NotificationPanel.Info.Background");
    }

    private void ResendEmailExecute()
    {
      try
      {
        // Resend follows the same cooldown rule as create; once the cooldown has lapsed, Error is
        // cleared and the full create path runs again with the current Email.
        if (this._emailSentLess30secondsTimer.IsEnabled)
        {
          this._logger.Warn("Email resend available in 30 seconds");
          this.Error = string.Format(Localization.EmailResendAvailable30seconds, 30, this._secondsLeft);
          this.ErrorBackground = this._clientColors.GetByName("NotificationPanel.Info.Background");
        }
        else
        {
          this.Error = string.Empty;
          this.CreateFreeAccountExecute();
        }
      }
      catch (Exception ex)
      {
        this._logger.Error(ex);
        this.Error = Localization.UnfortunatelyWeCannotRegisterThisEmail;
      }
    }

    private void ChangeEmailExecute()
    {
      // Stopping the timer lets the next create attempt go through at once instead of waiting out
      // the cooldown.
      this._emailSentLess30secondsTimer.Stop();
      this.Error = string.Empty;
      this.IsEmailSent = false;
    }

    private bool IsValidEmail(string email)
    {
      try
      {
        if (string.IsNullOrEmpty(email))
          return false;
        // Requiring the parsed Address to equal the input rejects forms that MailAddress accepts
        // but reduces, such as a display name followed by the address in angle brackets.
        return new MailAddress(email).Address == email;
      }
      catch (Exception ex)
      {
        // MailAddress throws on input it cannot parse, so the failure is logged and mapped to
        // false.
        this._logger.Warn(ex);
      }
      return false;
    }

    private void LoginExecute()
    {
      this.Error = string.Empty;
      // Any message is cleared before navigation passes to whichever recipient is registered for
      // LoginMessage.
      WeakReferenceMessenger.Default.Send<LoginMessage>();
    }
  }
}
