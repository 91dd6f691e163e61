/*
 * Keeps the check marks on the supported language list in step with the configured app language,
 * and applies a newly chosen language. The constructor and Update mark the configured language and
 * fall back to default English. Save writes the checked language to config and switches the
 * current thread's cultures. It then closes every window except the settings window, reopens the
 * state window and broadcasts LanguageChangedMessage so that subscribers rebuild their localized
 * text. The IsChecked flags live on the items of LanguageUtils.SupportedLanguages, not in this
 * model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.Common;
using WinClient.Common.Interfaces;
using WinClient.Helpers;
using WinClient.Helpers.Languages;
using WinClient.Messages;
using WinClient.Serenity;
using WinClient.Services.Update;
using WinClient.Services.TrayApp;
using WinClient.View;

namespace WinClient.Models
{
    public class AppLanguagesModel : ObservableObject
    {
        private readonly IConfig _config;
        private readonly IWindowHelper _windowHelper;
        private readonly IServiceUpdate _serviceUpdate;

        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public AppLanguagesModel(IConfig config, IWindowHelper windowHelper, IServiceUpdate serviceUpdate)
        {
            _config = config;
            _windowHelper = windowHelper;
            _serviceUpdate = serviceUpdate;
            // When the configured key matches an item, only that item is set checked and the
            // constructor returns, leaving the other flags as they were. An empty or unmatched key
            // leaves default English as the only checked item.
            if (!string.IsNullOrEmpty(_config.AppLanguage))
            {
                var selectedLanguage = Languages.FirstOrDefault(l => l.CountryKey == _config.AppLanguage);
                if (selectedLanguage != null)
                {
                    selectedLanguage.IsChecked = true;
                    return;
                }
            }

            foreach (var languageItem in Languages)
            {
                languageItem.IsChecked = languageItem.Equals(LanguageItem.DefaultEnglish);
            }
        }

        public void Update()
        {
            var appLanguageKey = _config.AppLanguage;
            var found = false;
            // Every item is cleared first, then each item with a matching key is checked. If none
            // matches, default English is checked, so a key not in the list leaves only English
            // checked.
            foreach (var language in Languages)
            {
                language.IsChecked = false;
                if (language.CountryKey == appLanguageKey)
                {
                    language.IsChecked = true;
                    found = true;
                }
            }

            if (!found)
            {
                var first = Languages.FirstOrDefault(l => l.Equals(LanguageItem.DefaultEnglish));
                if (first != null)
                    first.IsChecked = true;
            }

            // Languages returns the same collection each time, so this notification is what
            // prompts bindings to re-read the changed IsChecked flags.
            OnPropertyChanged(nameof(Languages));
        }

        public void Save()
        {
            // The first checked item wins. Nothing happens if no item is checked, or if the
            // checked language is already the configured one.
            var newChecked = Languages.FirstOrDefault(l => l.IsChecked);
            if (newChecked != null)
            {
                if (_config.AppLanguage != newChecked.CountryKey)
                {
                    _config.AppLanguage = newChecked.CountryKey;

                    var oldCultureInfo = Thread.CurrentThread.CurrentUICulture;

                    _logger.Trace($"Language change [{oldCultureInfo.Name}] to [{newChecked.Culture.Name}]");

                    // Only the calling thread's UI and formatting cultures are set here. The
                    // windows reopened below are created after this point.
                    Thread.CurrentThread.CurrentUICulture = newChecked.Culture;
                    Thread.CurrentThread.CurrentCulture = newChecked.Culture;
                    _serviceUpdate.CloseAllWindows();

                    foreach (var window in Application.Current.Windows)
                    {
                        try
                        {
                            // The settings window stays open, and a CurrentStateWindow gets
                            // ForceClose before Close. A failure closing one window is logged, and
                            // the loop moves on to the rest.
                            if (window is SettingsWindow)
                            {
                                continue;
                            }

                            if (window is CurrentStateWindow currentWindow)
                            {
                                currentWindow.ForceClose = true;
                                currentWindow.Close();
                            }
                            else
                            {
                                ((Window)window).Close();
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Warn(e);
                        }
                    }

                    _windowHelper.Show<CurrentStateWindow>(true);

                    // Sent after the new state window is shown. AccountDetailsModel reacts by
                    // rebuilding its checklist on the UI thread.
                    WeakReferenceMessenger.Default.Send(new LanguageChangedMessage());
                }
            }
        }

        public ICollection<LanguageItem> Languages => LanguageUtils.SupportedLanguages;
    }
}
