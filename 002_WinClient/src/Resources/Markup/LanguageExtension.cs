using System.ComponentModel;
using System.Dynamic;
using CommunityToolkit.Mvvm.Messaging;
using WinClient.Messages;

namespace WinClient.Resources.Markup
{
    /// <summary>
    /// Binding source for XAML texts: every member name is a Localization key, e.g.
    /// {Binding Connect, Source={x:Static ap:LanguageExtension.Instance}}. A changed language
    /// refreshes all bound texts.
    /// </summary>
    public class LanguageExtension : DynamicObject, INotifyPropertyChanged
    {
        public static LanguageExtension Instance { get; } = new();

        private LanguageExtension()
        {
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this,
                (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            result = Localization.ResourceManager.GetString(binder.Name, Localization.Culture) ?? binder.Name;
            return true;
        }
    }
}
