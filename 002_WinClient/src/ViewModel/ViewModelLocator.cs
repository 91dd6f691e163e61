/*
 * Exposes the view models that views bind to as static properties. Each access resolves the type
 * from Ioc.Default, so the provider must be configured before any view reads one, and
 * GetRequiredService throws when a type is not registered. Whether repeated reads return the same
 * instance depends on how each type is registered.
 */
using CommunityToolkit.Mvvm.DependencyInjection;

namespace WinClient.ViewModel
{
    /// <summary>
    /// The view models the views name, resolved from the application's service provider.
    /// </summary>
    public static class ViewModelLocator
    {
        public static CurrentStateViewModel CurrentStateViewModel => Ioc.Default.GetRequiredService<CurrentStateViewModel>();

        public static LoginViewModel LoginViewModel => Ioc.Default.GetRequiredService<LoginViewModel>();

        public static CreateAccountViewModel CreateAccountViewModel => Ioc.Default.GetRequiredService<CreateAccountViewModel>();

        public static SettingsViewModel SettingsViewModel => Ioc.Default.GetRequiredService<SettingsViewModel>();

        public static ResetIkevViewModel ResetIkevViewModel => Ioc.Default.GetRequiredService<ResetIkevViewModel>();

        public static WelcomeViewModel WelcomeViewModel => Ioc.Default.GetRequiredService<WelcomeViewModel>();
    }
}
